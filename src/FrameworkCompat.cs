using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MelvoTor
{
    public enum HighDpiMode { PerMonitorV2 }

    /// <summary>The members of later .NET that the shell calls and .NET Framework 4.8 lacks.</summary>
    internal static class FrameworkCompat
    {
        private static readonly ToolTip Hints = new ToolTip();

        extension(Application)
        {
            /// <summary>.NET Framework fixes the DPI mode before Main runs, so nothing is changed.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(TextBox box)
        {
            /// <summary>.NET Framework's TextBox draws no placeholder, so the hint is the box's tooltip.</summary>
            public string PlaceholderText
            {
                get => Hints.GetToolTip(box);
                set => Hints.SetToolTip(box, value);
            }
        }

        extension(Process p)
        {
            /// <summary>Ends the processes this one spawned (listed under /proc where there is one), then itself.</summary>
            public void Kill(bool entireProcessTree)
            {
                var children = $"/proc/{p.Id}/task/{p.Id}/children";
                if (entireProcessTree && File.Exists(children))
                    foreach (var id in File.ReadAllText(children).Split(' ').Where(s => s.Length > 0))
                        try { Process.GetProcessById(int.Parse(id)).Kill(true); } catch { }
                p.Kill();
            }
        }
    }
}
