/*
 * Declares the Settings page, passing its title and description to SetupScreenBase.
 */
namespace CueDirector.Views;

public class SettingsScreen : SetupScreenBase
{
    public SettingsScreen() : base("Settings", "Application settings, DMX output configuration, and licensing.") { }
}
