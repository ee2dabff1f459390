// Stands in for GenomeStudio, the host program: it loads the report plug-ins from its Modules folder,
// shows a report's properties in a dialog, then runs the report on the project folder given as its one
// argument. It does the host's part and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Illumina.GenomeStudio.Reports;

namespace ExampleHost
{
    public static class Program
    {
        public static List<ReportPlugin> FindPlugins(string hostDir)
        {
            List<ReportPlugin> plugins = new List<ReportPlugin>();
            foreach (string pluginDir in Directory.GetDirectories(Path.Combine(hostDir, "Modules", "BSGT", "ReportPlugins")))
            {
                foreach (string dll in Directory.GetFiles(pluginDir, "*.dll"))
                {
                    foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(ReportPlugin)) && !t.IsAbstract))
                    {
                        plugins.Add((ReportPlugin)Activator.CreateInstance(type));
                    }
                }
            }
            return plugins;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string projectDir = Path.GetFullPath(args[0]);
            foreach (ReportPlugin plugin in FindPlugins(Application.StartupPath))
            {
                Console.WriteLine(plugin.Name + " " + plugin.Version + ", by " + plugin.Author + ", " + plugin.Company + ", " + plugin.CreateDate);

                Form dialog = new Form { Text = plugin.Name, Width = 500, Height = 400 };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                dialog.Controls.Add(new PropertyGrid { SelectedObject = plugin.ReportProperties, Dock = DockStyle.Fill });
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    plugin.GenerateReport(new ProjectFolder(projectDir, plugin.Name + ".txt"));
                }
            }
        }
    }
}
