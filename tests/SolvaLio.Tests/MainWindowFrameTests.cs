using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

/// <summary>The number keys MainWindow matches ePol cases and processes by (joined to IndiceProcessualStore).</summary>
public sealed class MainWindowFrameTests
{
    [Fact]
    public void NumerosDeFontesDiferentesGeramAMesmaChave()
    {
        Assert.Equal("2023.0000045", IndiceProcessualStore.NormalizarEpol("IPL 2023/45 - DPF/PCA/SP"));
        Assert.Equal(IndiceProcessualStore.NormalizarEpol("2023.0000045"), IndiceProcessualStore.NormalizarEpol(" 2023/45 "));
        Assert.Equal("", IndiceProcessualStore.NormalizarEpol(null));
        Assert.Equal("5001234-56.2023.4.03.6109", IndiceProcessualStore.NormalizarProcesso("Processo 5001234-56.2023.4.03.6109 (PJe)"));
    }
}
