using Velopack;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Must run before anything else (Velopack install/uninstall hooks).
        VelopackApp.Build().Run();

        if (args.Length >= 1 && args[0] == "--version") { Console.WriteLine(Mivozo.App.Updater.CurrentVersion); return 0; }
        if (args.Length >= 2 && args[0] == "--make-icon") { Mivozo.App.Theme.SaveIco(args[1]); return 0; }
        if (args.Length >= 1 && args[0] == "--update-now") return Mivozo.App.Updater.UpdateNow();
        // Later writes of the same file name overwrite these copies, so installed models are only
        // the starting set that BundleInto adds to.
        if (args.Length >= 2 && args[0] == "--bundle-ocr")
        {
            // Assemble a self-contained model dir = currently installed models + everything we need.
            var outDir = args[1];
            // Missing user dir is allowed: nothing is copied and the output holds only what
            // BundleInto writes.
            var cur = Mivozo.Core.Ocr.OcrModelStore.UserDir;
            Directory.CreateDirectory(outDir);
            if (Directory.Exists(cur))
                foreach (var f in Directory.GetFiles(cur)) File.Copy(f, Path.Combine(outDir, Path.GetFileName(f)), overwrite: true);
            Mivozo.Core.Ocr.OcrModelStore.BundleInto(outDir).GetAwaiter().GetResult();
            return 0;
        }

        // Modes above exit before this point, so version, icon, update and bundling run with no
        // Forms setup.
        ApplicationConfiguration.Initialize();

        // Self-tests run after initialization, so they see the same visual styles and DPI mode as
        // the main window.
        if (args.Length >= 2 && args[0] == "--selftest")
            return Mivozo.App.SelfTests.Run(args[1], args.Skip(2).ToArray());

        Application.Run(new Mivozo.App.MainForm());
        return 0;
    }
}

// Minimal replacement for the template's ApplicationConfiguration (it's generated on
// consumers, not in SDK references).
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These three settings must come before any form or control is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Mivozo.Core.CaptureTarget.EnableDpiAwareness();
        // Mono's X11 keyboard has no X key for VK_ESCAPE or VK_DELETE in its table, so SendKeys("{ESC}")
        // arrives as key 0 and "{DELETE}" as '.' there; give them XK_Escape and XK_Delete.
        if (typeof(Form).Assembly.GetType("System.Windows.Forms.X11Keyboard")?.GetField("nonchar_vkey_key",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) is int[] vk)
            (vk[(int)Keys.Escape], vk[(int)Keys.Delete]) = (0xFF1B, 0xFFFF);
    }
}
