// What net48 lacks and the Polyfill package does not cover, for the App.
namespace GalsaVan.App;

/// <summary>The startup call newer Windows Forms generates; net48 has the same two settings.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48Polyfills
{
    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48 always shows the description inside the dialog.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }

        /// <summary>net48 opens the dialog at its selected path.</summary>
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }
}
