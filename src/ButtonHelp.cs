/*
 * Button that shows a help icon and opens the help web page in the default browser when clicked.
 * The icon is loaded lazily in OnUpdate the first time the framework polls the button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using ArcGIS.Desktop.Framework.Contracts;

namespace plugin_3dm_arcpro3
{
    internal class ButtonHelp : Button
    {
        BitmapImage helpImage = null;

        protected override void OnUpdate()
        {
            if (helpImage == null)
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                helpImage = new BitmapImage(new Uri(path + @"\Images\SDK-Plugin-Toolbar-5-HelpHome-32.png"));
                LargeImage = helpImage;
            }
        }

        protected override void OnClick()
        {
            //
            // Shows how you can run a program using the .net ProcessInfo class
            //
            Debug.WriteLine("Pressed the 'Help' button");

            // UseShellExecute lets the shell open a web address with its registered handler
            // instead of treating it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.mapping-vendor.example/kb/",
                UseShellExecute = true
            });
        }
    }
}
