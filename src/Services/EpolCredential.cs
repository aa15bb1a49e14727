namespace SolvaLio.Services;

/// <summary>The ePol login used to fill the Microsoft sign-in page automatically.</summary>
public sealed class EpolCredential
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}
