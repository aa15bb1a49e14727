/*
 * Holds the user-editable configuration: site addresses, browser and proxy choices, timeouts,
 * on/off switches for optional steps, the value lists used for picking, saved favorites and task
 * rules. A settings object made with `new` starts from the defaults written beside each property.
 * `Clone` returns a copy that can be edited without changing the original. Each list is rebuilt,
 * favorites are recreated, and each task rule is copied through its own `Clone`.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolvaLio.Models;

public sealed class AppSettings
{
    public string PjeFirstGradeUrl { get; set; } = "";
    public string EpolLoginEmail { get; set; } = "";
    public string BrowserMode { get; set; } = "InAppWebView";
    public string? ChromeExecutablePath { get; set; }
    /// <summary>
    /// Defaults to 9222, the port Chrome normally uses for remote debugging.
    /// </summary>
    public int ChromeRemoteDebuggingPort { get; set; } = 9222;
    public int ActionDelayMilliseconds { get; set; } = 650;
    public string DefaultPdfDirectory { get; set; } = "";
    public string PjeProtocolReceiptDirectory { get; set; } = "";
    /// <summary>
    /// Both protocol timeouts are in seconds, so the default of 120 is two minutes.
    /// </summary>
    public int PjeProtocolTimeoutSeconds { get; set; } = 120;
    public int PjeProtocolDownloadTimeoutSeconds { get; set; } = 120;
    /// <summary>
    /// Given as a percentage, so the default of 100 means no zoom.
    /// </summary>
    public int PjeBrowserZoomPercent { get; set; } = 100;
    public bool CadastroGerarCertidaoRemessaAntesCadastro { get; set; } = false;
    public bool PjeWaitProcessoPjeAfterProtocol { get; set; } = true;
    public bool PjeCloseProtocolScreenAfterReceipt { get; set; } = false;
    public bool PjeUpdateEpolAfterProtocol { get; set; } = false;
    public bool PjeDisponibilizarComprovanteEpol { get; set; } = false;
    public bool PjeGenerateRemittanceTermAfterProtocol { get; set; } = false;
    public bool CadastroMovimentarEpolAposAndamento { get; set; } = false;
    public bool PjeConfirmSmartRemittance { get; set; } = false;
    public string DefaultGrade { get; set; } = "3G";
    public bool DefaultSecretJustice { get; set; } = false;
    public string ProxyMode { get; set; } = "OS";
    public string ManualProxy { get; set; } = "http://127.0.0.1:3128";
    public string PreferredCertificateSubject { get; set; } = "";
    /// <summary>
    /// Address of the sync server shared by the workstations; blank turns sync off.
    /// </summary>
    public string SyncServerUrl { get; set; } = "";
    /// <summary>
    /// These lists start empty, not null. `Clone` calls `ToList` on each one, so a list set to null
    /// afterwards makes `Clone` throw `ArgumentNullException`.
    /// </summary>
    public List<string> Matters { get; set; } = [];
    public List<string> Jurisdictions { get; set; } = [];
    public List<string> JudicialClasses { get; set; } = [];
    public List<string> Subjects { get; set; } = [];
    public List<string> Priorities { get; set; } = [];
    public List<string> RemittanceTerms { get; set; } = [];
    /// <summary>Após a remessa, executa Tarefa → Salvar.</summary>
    public bool ClicarSalvarTarefaPosRemessa { get; set; } = false;
    public List<FavoritePreset> Favorites { get; set; } = [];
    public List<EpolTaskRule> TaskRules { get; set; } = [];

    /// <summary>
    /// Any property added to the class must also be added here, or the clone will silently keep
    /// that property's default. Strings and value types are copied directly, and sharing strings is
    /// harmless because they are immutable. Each list gets a new `List` via `ToList`, so adding or
    /// removing items in the clone leaves the original unchanged. Favorites are rebuilt from only
    /// `Name`, `Jurisdiction`, `JudicialClass` and `SubjectFull`, so any other property of a preset
    /// is not carried over. Task rules are copied through `EpolTaskRule.Clone`, so how deep that
    /// copy goes depends on that method.
    /// </summary>
    public AppSettings Clone() => new()
    {
        PjeFirstGradeUrl = PjeFirstGradeUrl,
        EpolLoginEmail = EpolLoginEmail,
        BrowserMode = BrowserMode,
        ChromeExecutablePath = ChromeExecutablePath,
        ChromeRemoteDebuggingPort = ChromeRemoteDebuggingPort,
        ActionDelayMilliseconds = ActionDelayMilliseconds,
        DefaultPdfDirectory = DefaultPdfDirectory,
        PjeProtocolReceiptDirectory = PjeProtocolReceiptDirectory,
        PjeProtocolTimeoutSeconds = PjeProtocolTimeoutSeconds,
        PjeProtocolDownloadTimeoutSeconds = PjeProtocolDownloadTimeoutSeconds,
        PjeBrowserZoomPercent = PjeBrowserZoomPercent,
        CadastroGerarCertidaoRemessaAntesCadastro = CadastroGerarCertidaoRemessaAntesCadastro,
        PjeWaitProcessoPjeAfterProtocol = PjeWaitProcessoPjeAfterProtocol,
        PjeCloseProtocolScreenAfterReceipt = PjeCloseProtocolScreenAfterReceipt,
        PjeUpdateEpolAfterProtocol = PjeUpdateEpolAfterProtocol,
        PjeDisponibilizarComprovanteEpol = PjeDisponibilizarComprovanteEpol,
        PjeGenerateRemittanceTermAfterProtocol = PjeGenerateRemittanceTermAfterProtocol,
        CadastroMovimentarEpolAposAndamento = CadastroMovimentarEpolAposAndamento,
        PjeConfirmSmartRemittance = PjeConfirmSmartRemittance,
        DefaultGrade = DefaultGrade,
        DefaultSecretJustice = DefaultSecretJustice,
        ProxyMode = ProxyMode,
        ManualProxy = ManualProxy,
        PreferredCertificateSubject = PreferredCertificateSubject,
        SyncServerUrl = SyncServerUrl,
        Matters = Matters.ToList(),
        Jurisdictions = Jurisdictions.ToList(),
        JudicialClasses = JudicialClasses.ToList(),
        Subjects = Subjects.ToList(),
        Priorities = Priorities.ToList(),
        RemittanceTerms = RemittanceTerms.ToList(),
        ClicarSalvarTarefaPosRemessa = ClicarSalvarTarefaPosRemessa,
        Favorites = Favorites.Select(f => new FavoritePreset
        {
            Name = f.Name,
            Jurisdiction = f.Jurisdiction,
            JudicialClass = f.JudicialClass,
            SubjectFull = f.SubjectFull
        }).ToList(),
        TaskRules = TaskRules.Select(r => r.Clone()).ToList()
    };
}
