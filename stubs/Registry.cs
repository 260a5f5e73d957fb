// Stand-in for the Windows registry (Microsoft.Win32.Registry / RegistryKey), compiled into the library only off Windows.
// A key is a folder and a string value a plain text file named after the value, under $S3SYNC_REGISTRY_DIR
// (default ~/s3sync-registry): SOFTWARE\zenbevo\S3Sync\Settings\Client -> $S3SYNC_REGISTRY_DIR/SOFTWARE/zenbevo/S3Sync/Settings/Client
namespace Microsoft.Win32
{
    internal enum RegistryValueKind { Unknown = 0, String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11 }

    internal static class Registry
    {
        public static RegistryKey LocalMachine => new RegistryKey("", true);
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly string _name;
        private readonly bool _writable;

        internal RegistryKey(string name, bool writable) { _name = name; _writable = writable; }

        // Read at each call: tests change the folder between runs.
        private static string Root => Environment.GetEnvironmentVariable("S3SYNC_REGISTRY_DIR") is { Length: > 0 } dir
            ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "s3sync-registry");

        private static string[] Parts(string name)
        {
            var parts = name.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p is "." or "..")) throw new ArgumentException($"Invalid registry name: {name}");
            return parts;
        }

        private string Child(string name) => string.Join('\\', Parts(_name).Concat(Parts(name)));
        private static string Folder(string name) => Path.Combine(Parts(name).Prepend(Root).ToArray());

        private string ValueFile(string name)
        {
            if (Parts(name).Length != 1) throw new ArgumentException($"Invalid registry value name: {name}");
            return Path.Combine(Folder(_name), name);
        }

        public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey? OpenSubKey(string name, bool writable) =>
            Directory.Exists(Folder(Child(name))) ? new RegistryKey(Child(name), writable) : null;

        public RegistryKey CreateSubKey(string name)
        {
            Directory.CreateDirectory(Folder(Child(name)));
            return new RegistryKey(Child(name), true);
        }

        /// <summary>
        /// Every value comes back as a string, even one set as DWord or MultiString, unlike the
        /// Windows registry, which returns an int or a string array for those.
        /// </summary>
        public object? GetValue(string name)
        {
            var file = ValueFile(name);
            return File.Exists(file) ? File.ReadAllText(file).TrimEnd('\r', '\n') : null;
        }

        public void SetValue(string name, object value) => SetValue(name, value, RegistryValueKind.String);

        /// <summary>
        /// The kind is ignored here and every value is stored as text, whereas the Windows registry
        /// stores the value with the kind given.
        /// </summary>
        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            if (!_writable) throw new UnauthorizedAccessException($"Registry key {_name} was opened read-only");
            ArgumentNullException.ThrowIfNull(value);
            var text = value is string[] lines ? string.Join('\n', lines)
                : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Folder(_name));
            File.WriteAllText(ValueFile(name), text + "\n");
        }

        public void Dispose() { }
    }
}
