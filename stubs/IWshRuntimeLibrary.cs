// Stand-in for the Windows Script Host object model (the IWshRuntimeLibrary COM library),
// which no package serves. It holds only what the updater calls: a shortcut whose Save writes
// a plain text file at its path with the fields that were set.
using System.IO;

namespace IWshRuntimeLibrary {
    public interface IWshShortcut {
        string Arguments { get; set; }
        string TargetPath { get; set; }
        int WindowStyle { get; set; }
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell {
        public IWshShortcut CreateShortcut(string path) {
            return new WshShortcut(path);
        }

        private class WshShortcut : IWshShortcut {
            private readonly string _path;

            public WshShortcut(string path) {
                _path = path;
            }

            public string Arguments { get; set; }
            public string TargetPath { get; set; }
            public int WindowStyle { get; set; }
            public string Description { get; set; }
            public string WorkingDirectory { get; set; }

            public void Save() {
                File.WriteAllLines(_path, new[] {
                    "TargetPath=" + TargetPath,
                    "Arguments=" + Arguments,
                    "WorkingDirectory=" + WorkingDirectory,
                    "WindowStyle=" + WindowStyle,
                    "Description=" + Description
                });
            }
        }
    }
}
