namespace TordaTia.Sdk;

/// <summary>
/// Turns what the designer has open into something the IDE can run: a form it already knows
/// is shown as itself; anything else is shaped the way the IDE developed.
/// </summary>
public interface ILiveDesign
{
    /// <summary>
    /// What to show for a form: the form's own native form name if it has one the
    /// <see cref="IShell"/> can create; otherwise the design shaped into one the IDE ships,
    /// by this project's native form.
    /// </summary>
    DesignLiveView Build(string designFile, string text, DesignDocument design);
}
