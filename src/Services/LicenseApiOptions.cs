namespace ExpansorDeTexto.Services;

public static class LicenseApiOptions
{
    /// <summary>
    /// The license and support server, https and ending in "/"; the AGILIZA_LICENSE_API setting
    /// overrides it.
    /// </summary>
    public const string ConfiguredBaseUrl = "https://licencas.atendimento.example/";
}
