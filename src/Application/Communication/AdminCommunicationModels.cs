namespace PririVel.Application.Communication;

/// <summary>
/// A trigger rule as listed to the administrator; TemplateKey names the preset it sends.
/// </summary>
public sealed class AdminCommunicationTriggerDescriptor
{
    public string TriggerKey { get; set; } = string.Empty;
    public string TemplateKey { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// A ready-to-send e-mail for one recipient: the subject and HTML body already carry the
/// recipient's name and figures.
/// </summary>
public sealed class AdminCommunicationTemplatePreset
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SubjectTemplate { get; set; } = string.Empty;
    public string BodyHtmlTemplate { get; set; } = string.Empty;
}
