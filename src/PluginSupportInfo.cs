using System;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using PaintDotNet;

namespace SmoothNoiseEffect
{
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author
        {
            get
            {
                return "MelraRio";
            }
        }

        public string Copyright
        {
            get
            {
                // Takes the first AssemblyCopyrightAttribute of the assembly; if the assembly has
                // none, the returned array is empty and indexing it throws.
                return ((System.Reflection.AssemblyCopyrightAttribute)this.GetType().Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false)[0]).Copyright;
            }
        }

        public string DisplayName
        {
            get
            {
                return ((System.Reflection.AssemblyProductAttribute)this.GetType().Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false)[0]).Product;
            }
        }

        public Version Version
        {
            get
            {
                // Comes from the assembly name, the same source the config dialog uses for the
                // version in its help text.
                return this.GetType().Assembly.GetName().Version;
            }
        }

        public Uri WebsiteUri
        {
            get
            {
                return new Uri("http://forums.getpaint.net/index.php?showtopic=7186");
            }
        }

        public string plugin_browser_Keywords
        {
            get
            {
                // The switch matches the exact culture name, so only the neutral cultures fr and
                // ru match; a specific culture such as fr-FR gets the default text.
                switch(CultureInfo.CurrentUICulture.Name) 
                { 
                    case "fr":
                        // Keywords are separated by vertical bars.
                        return "bruit|adouci|générateur|couleur";
                    case "ru":
                        return "ru|smoothnoise|smooth|noise|generator|colorful";
                    default:
                        return "smoothnoise|smooth|noise|generator|colorful"; 
                }
            }
        }

        public string plugin_browser_Description
        {
            get
            {
                switch(CultureInfo.CurrentUICulture.Name) 
                { 
                    case "fr":
                        return "Le modèle de fractal de SmoothNoise avec plus de paramètres.";
                    case "ru":
                        return "ru.";
                    default:
                        return "Smooth Noise based on \nJane Doe's Computer Graphics Tutorial http://graphics-tutorial.example/cgtutor/randomnoise.html\n and p5.js noise http://p5js.org/reference/#/p5/noise"; 
                }
            }
        }
    }
}
