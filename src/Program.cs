/*
 * Fetches a zip archive, unpacks it into a folder on the desktop, deletes the archive, then copies
 * the TrueType and OpenType fonts from its fonts subfolder into the Windows fonts directory.
 * RegisterFont records each newly copied font in the machine-wide font registry key. After the
 * loop, one font-change message is broadcast. Any exception in Main ends the run with a single
 * error line, while RegisterFont catches and reports its own failures so the copy loop carries on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

class Program
{
    // Win32 constants
    private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
    private const int WM_FONTCHANGE = 0x001D;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

    static async Task Main()
    {
        // The ZIP_URL environment variable, when set, replaces the built-in address.
        string zipUrl = Environment.GetEnvironmentVariable("ZIP_URL") ?? "https://files.example/StellarV3.0.0.zip";

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        string zipPath = Path.Combine(desktopPath, "StellarV3.0.0.zip");
        string extractPath = Path.Combine(desktopPath, "Stellar V3");
        // Fonts are looked for in a nested folder inside the extraction target, so the archive is
        // expected to hold one top-level folder; otherwise the fonts branch takes its failure
        // path.
        string realPath = Path.Combine(extractPath, "StellarV3.0.0");
        string fontsPath = Path.Combine(realPath, "fonts");
        string windowsFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");

        try
        {
            Console.WriteLine("Downloading Stellar!");

            using (HttpClient client = new HttpClient())
            {
                byte[] data = await client.GetByteArrayAsync(zipUrl);
                File.WriteAllBytes(zipPath, data);
            }

            Console.WriteLine("Extracting...");
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                    // Appending the separator stops a sibling such as "Stellar V3x" from passing
                    // the prefix test; an entry "../a.txt" resolves to the desktop itself and
                    // throws.
                    if (!entryPath.StartsWith(Path.GetFullPath(extractPath) + Path.DirectorySeparatorChar))
                        throw new IOException("Zip entry outside the folder: " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                    // An entry with an empty Name is a directory, already created above; files
                    // that exist are overwritten.
                    if (entry.Name != "") entry.ExtractToFile(entryPath, true);
                }
            }

            Console.WriteLine("Cleaning up ZIP...");
            File.Delete(zipPath);

            Console.WriteLine("Checking for fonts...");

            if (Directory.Exists(fontsPath))
            {
                foreach (string file in Directory.GetFiles(fontsPath))
                {
                    string ext = Path.GetExtension(file).ToLower();
                    if (ext != ".ttf" && ext != ".otf") continue;

                    string fileName = Path.GetFileName(file);
                    string destPath = Path.Combine(windowsFonts, fileName);

                    // A font already in the destination is skipped and not registered again.
                    if (!File.Exists(destPath))
                    {
                        File.Copy(file, destPath);
                        RegisterFont(fileName);
                        Console.WriteLine("Installed font: " + fileName);
                    }
                    else
                    {
                        continue;
                    }
                }

                // Sent once after the loop, even when no font was copied.
                SendMessage(HWND_BROADCAST, WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);
            }
            else
            {
                Console.WriteLine("Failed to install fonts! Please head to the fonts folder and install them!");
            }

            Console.WriteLine("Done! Stellar's folder is at:");
            Console.WriteLine(extractPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
        }
    }

    private static void RegisterFont(string fontFileName)
    {
        try
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", true))
            {
                // A null key means the subkey was not found, and registration is skipped without a
                // message.
                if (key != null)
                {
                    var names = key.GetValueNames();
                    // The value name is the file name without extension, so "Foo.ttf" maps "Foo"
                    // to "Foo.ttf"; an existing name is left unchanged.
                    if (!names.Contains(Path.GetFileNameWithoutExtension(fontFileName)))
                    {
                        key.SetValue(Path.GetFileNameWithoutExtension(fontFileName),
                                    fontFileName,
                                    Microsoft.Win32.RegistryValueKind.String);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to register font: " + ex.Message);
        }
    }
}
