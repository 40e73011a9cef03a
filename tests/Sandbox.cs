/*
 * Base class for every test class. It resets the sandbox profile and registry around each test. It
 * also offers helpers to seed registry keys, services, files and versioned PE files, to pump the
 * Windows Forms loop until a condition holds, to reach private members by reflection, and to
 * answer dialogs automatically. xUnit creates one instance per test, so the constructor and
 * Dispose bracket each test, while the static constructor wipes HOME's parent once per run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Every test runs in the throwaway profile and registry that test.runsettings names, emptied
/// before and after it, with that profile as the working folder.
/// </summary>
public abstract class Sandbox : IDisposable {
    protected static readonly string Home = Environment.GetEnvironmentVariable("HOME");
    /// <summary>
    /// Work lies beside HOME rather than inside it, under the folder that the static constructor
    /// wipes.
    /// </summary>
    protected static readonly string Work = Path.Combine(Path.GetDirectoryName(Home), "work");

    static Sandbox() {
        // Deletes HOME's parent, which holds both HOME and Work, so each run starts empty.
        if (Directory.Exists(Path.GetDirectoryName(Home))) Directory.Delete(Path.GetDirectoryName(Home), true);
    }

    protected Sandbox() {
        Clear();
        Directory.CreateDirectory(Work);
        // Work becomes the current folder, so relative paths used in tests land there.
        Directory.SetCurrentDirectory(Work);
        // Installs a Windows Forms synchronization context, so work posted back to the UI thread
        // runs when the tests pump messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public void Dispose() {
        // The forms are copied to an array first, because disposing a form removes it from
        // OpenForms during enumeration.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
        Clear();
    }

    private static void Clear() {
        // Leaves Work first, because the current folder is about to be deleted.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        // The false argument stops a missing key from throwing, so Clear also works on an empty
        // registry.
        foreach (string key in new[] { "SOFTWARE", "SYSTEM" }) Registry.LocalMachine.DeleteSubKeyTree(key, false);
        Registry.CurrentUser.DeleteSubKeyTree("Software", false);
        // The registry's own store under HOME stays; Mono keeps it open.
        if (Directory.Exists(Home)) {
            // The .mono folder is kept; every other folder and file directly under HOME is
            // deleted.
            foreach (string folder in Directory.GetDirectories(Home).Where(path => Path.GetFileName(path) != ".mono")) Directory.Delete(folder, true);
            foreach (string file in Directory.GetFiles(Home)) File.Delete(file);
        }
        if (Directory.Exists(Work)) Directory.Delete(Work, true);
    }

    protected static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

    // A registry key with values given as name, value pairs.
    protected static void Key(RegistryKey root, string path, params object[] values) {
        using (RegistryKey key = root.CreateSubKey(path)) {
            // Values alternate between name and value, so the array must have an even length.
            for (int index = 0; index < values.Length; index += 2) key.SetValue((string)values[index], values[index + 1]);
        }
    }

    protected static bool KeyExists(RegistryKey root, string path) {
        // OpenSubKey gives null for a missing key, and a using statement accepts null.
        using (RegistryKey key = root.OpenSubKey(path)) return key != null;
    }

    protected static void Uninstall(RegistryKey root, string key, string title, string location) {
        Key(root, Cleanup.UninstallKey + "\\" + key, "DisplayName", title, "InstallLocation", location);
    }

    protected static void Service(string name, int start, string image = @"\SystemRoot\System32\drivers\x.sys") {
        // Start is what the ServiceController stub reads; passing an empty image gives a service
        // with no driver path.
        Key(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + name, "Start", start, "ImagePath", image);
    }

    protected static string Folder(params string[] parts) {
        string path = Path.Combine(parts);
        Directory.CreateDirectory(path);
        return path;
    }

    protected static string FileAt(string path) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "x");
        return path;
    }

    // A PE file whose version resource names the product, as a driver's would.
    protected static void VersionedFile(string path, string product, string originalName) {
        // Each call gets a fresh folder, so repeated calls with the same original name do not
        // clash.
        string folder = Folder(Path.Combine(Work, "pe", Guid.NewGuid().ToString("N")));
        AssemblyName name = new AssemblyName(Path.GetFileNameWithoutExtension(originalName));
        // A dynamic assembly saved to disk yields a PE file, and the AssemblyProduct attribute
        // supplies the product name in its version resource.
        AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyProductAttribute).GetConstructor(new[] { typeof(string) }), new object[] { product }));
        builder.DefineDynamicModule(name.Name, originalName);
        builder.DefineVersionInfoResource();
        builder.Save(originalName);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // The copy overwrites, so a test can replace a driver file at the same path.
        File.Copy(Path.Combine(folder, originalName), path, true);
    }

    protected static void PumpUntil(Func<bool> done) {
        // Gives up with a TimeoutException after 30 seconds instead of hanging the run.
        DateTime limit = DateTime.UtcNow.AddSeconds(30);
        while (!done()) {
            if (DateTime.UtcNow > limit) throw new TimeoutException("The window did not get there in time.");
            // DoEvents runs pending messages and timer ticks on this thread, including the ticks
            // of DialogAnswers.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    protected static T Field<T>(object owner, string name) {
        // Reads a non-public instance field; if the name is wrong, GetField returns null and the
        // call throws.
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    protected static object Call(Type type, string name, params object[] arguments) {
        try {
            return type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, arguments);
        } catch (TargetInvocationException error) {
            // Rethrows the inner exception, so Assert.Throws sees the exception the method itself
            // threw.
            throw error.InnerException;
        }
    }

    protected static IEnumerable<Control> All(Control root) {
        // Depth first: each child is yielded before its own children.
        foreach (Control child in root.Controls) {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    protected static Button ButtonIn(Form form, string text) {
        // First throws if no button has exactly that text.
        return All(form).OfType<Button>().First(button => button.Text == text);
    }

    /// <summary>
    /// Answers the dialogs the code opens, in order: each answer gets the next new form and says
    /// which button to press. The texts of the dialogs answered are kept.
    /// </summary>
    protected sealed class DialogAnswers : IDisposable {
        /// <summary>
        /// A forms timer ticks on the UI thread, so it fires only while a test pumps messages or a
        /// modal dialog runs its own loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        private readonly Queue<Func<Form, string>> answers;
        /// <summary>
        /// Forms that were open before the answers were set up are marked as seen, so they are
        /// never answered.
        /// </summary>
        private readonly HashSet<Form> seen = new HashSet<Form>();
        internal readonly List<string> Texts = new List<string>();

        internal DialogAnswers(Form[] known, params Func<Form, string>[] answers) {
            this.answers = new Queue<Func<Form, string>>(answers);
            seen.UnionWith(known);
            timer.Tick += (sender, args) => {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible && !seen.Contains(open));
                // Nothing happens until a new visible form appears, and once every answer has been
                // used, later dialogs are left alone.
                if (form == null || this.answers.Count == 0) return;
                seen.Add(form);
                // Mono's message box draws its text itself, from a field of its own.
                FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                // Records the title, then the message box text if there is one, then each
                // control's text, listing the items of a checked list one per line.
                Texts.Add(form.Text + "\n" + (message == null ? "" : message.GetValue(form) + "\n") + string.Join("\n", All(form)
                    .SelectMany(control => control is CheckedListBox ? ((CheckedListBox)control).Items.Cast<object>() : new object[] { control.Text })));
                Func<Form, string> answer = this.answers.Dequeue();
                string button = answer(form);
                // An answer that returns null records the dialog but presses no button.
                if (button != null) ButtonIn(form, button).PerformClick();
            };
            timer.Start();
        }

        internal static Func<Form, string> Press(string button) { return form => button; }

        /// <summary>
        /// Stopping the timer here keeps later dialogs from being answered.
        /// </summary>
        public void Dispose() { timer.Dispose(); }
    }
}
