// Stands in for the image editor that hosts the plug-in: it loads the effect, shows its menu entry,
// support info and dialog, applies the settings given on the command line, renders and saves a PNG.
// Usage: SmoothNoiseHost.exe OUT.png [lang=CULTURE] [in=IMAGE] [property=value ...]
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace SmoothNoiseHost
{
    /// <summary>
    /// Runs the editor's steps once for each exported effect type: menu and support info, dialog,
    /// the command-line settings, then a banded parallel render saved to args[0]. It returns 1 as
    /// soon as one setting is refused, before that effect renders anything. Every effect found
    /// saves to the same args[0], so with several the file holds the last.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string lang = Argument(args, "lang");
            if (lang != null)
            {
                // Both the current thread's and the default UI culture are set before any effect
                // is created, so text read from the effects afterwards, including on
                // Parallel.For's worker threads, sees the same culture.
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo(lang);
            }

            // The assembly is loaded by name, not path, so it must resolve from the host's probing
            // paths; Activator needs a public parameterless constructor on each type.
            foreach (Type type in Assembly.Load("SmoothNoise").GetExportedTypes().Where(t => t.IsSubclassOf(typeof(PropertyBasedEffect))))
            {
                PropertyBasedEffect effect = (PropertyBasedEffect)Activator.CreateInstance(type);
                // The flag is tested with a mask, so other flags set alongside Configurable still
                // print it.
                Console.WriteLine("Menu: Effects > " + effect.SubMenuName + " > " + effect.Name + ", icon " + effect.Image.Width + "x" + effect.Image.Height
                    + ((effect.EffectFlags & EffectFlags.Configurable) != 0 ? ", configurable" : ""));
                PrintSupportInfo(type);

                // props is the one collection that the command-line values are written into and
                // that the token wraps at render time; the dialog below is printed first, so it
                // shows the defaults.
                PropertyCollection props = effect.CreatePropertyCollection();
                ControlInfo configUI = effect.CreateConfigUI(props);
                PropertyCollection window = effect.CreateWindowProperties();
                Console.WriteLine("Dialog: " + window[ControlInfoPropertyNames.WindowTitle].Value);
                foreach (PropertyControlInfo control in configUI.Controls)
                {
                    PrintControl(control);
                }
                Console.WriteLine("Help (" + window[ControlInfoPropertyNames.WindowHelpContentType].Value + "):\n" + window[ControlInfoPropertyNames.WindowHelpContent].Value);

                // Skip(1) drops the output path; arguments without '=' are ignored, and lang= and
                // in= are read through Argument instead.
                foreach (string arg in args.Skip(1).Where(a => a.Contains("=") && !a.StartsWith("lang=") && !a.StartsWith("in=")))
                {
                    // Splits at the first '=', so the value may hold '=': "a=b=c" gives name "a"
                    // and text "b=c".
                    string name = arg.Substring(0, arg.IndexOf('='));
                    string text = arg.Substring(name.Length + 1);
                    try
                    {
                        // An unknown name (the shown collection looks names up with Single) or an
                        // unmatched choice (First) throws InvalidOperationException, which the
                        // catch reports as such; parse and range errors pass their own message
                        // through.
                        Property property = props[name];
                        StaticListChoiceProperty choice = property as StaticListChoiceProperty;
                        // Choices match by their ToString text, so an enum choice is given by its
                        // member name; booleans parse "true" or "false" in any case; every other
                        // property gets an int, e.g. "isMix=100" sets 100, and the property's own
                        // check still applies.
                        property.Value = choice != null ? choice.ValueChoices.First(c => c.ToString() == text)
                            : property is BooleanProperty ? (object)bool.Parse(text) : int.Parse(text);
                    }
                    catch (Exception e)
                    {
                        // Exception messages can span lines, as when an argument exception appends
                        // its parameter name, so newlines are flattened to keep each refusal on
                        // one line.
                        Console.WriteLine("Refused " + arg + ": " + (e is InvalidOperationException ? "no such property or choice" : e.Message.Replace(Environment.NewLine, " ")));
                        return 1;
                    }
                }

                string input = Argument(args, "in");
                // Without in=, the effect works on a 400x300 opaque white bitmap.
                Surface src = ToSurface(input != null ? new Bitmap(input) : Blank(400, 300));
                // A separate destination, so the effect reads unchanged source pixels while other
                // bands are being written.
                Surface dst = new Surface(src.Width, src.Height);
                // This must come before any Render call: it gives the effect the token over props
                // with the values set above, and both surfaces.
                effect.SetRenderInfo(new PropertyBasedEffectConfigToken(props), new RenderArgs(dst), new RenderArgs(src));
                // The editor renders in bands of rows, several at once on worker threads.
                Rectangle[] bands = Enumerable.Range(0, (src.Height + 63) / 64)
                    .Select(i => Rectangle.FromLTRB(0, i * 64, src.Width, Math.Min(src.Height, i * 64 + 64))).ToArray();
                // For the 300-row blank image, (300 + 63) / 64 = 5 bands, the fifth covering rows
                // 256 to 299. Each call gets the whole array with one index and a length of 1, so
                // calls run concurrently on one effect instance.
                Parallel.For(0, bands.Length, i => effect.Render(bands, i, 1));
                ToBitmap(dst).Save(args[0], ImageFormat.Png);
                Console.WriteLine("Saved " + args[0]);
            }
            return 0;
        }

        /// <summary>
        /// Gives the text after "name=" in the last matching argument, or null if there is none:
        /// "lang=de lang=fr" gives "fr". Unlike the settings loop, it also scans args[0].
        /// </summary>
        private static string Argument(string[] args, string name)
        {
            return args.Where(a => a.StartsWith(name + "=")).Select(a => a.Substring(name.Length + 1)).LastOrDefault();
        }

        private static void PrintSupportInfo(Type type)
        {
            // The attribute's Type names the class that is created with its parameterless
            // constructor to supply the texts.
            PluginSupportInfoAttribute attribute = (PluginSupportInfoAttribute)type.GetCustomAttribute(typeof(PluginSupportInfoAttribute));
            IPluginSupportInfo info = (IPluginSupportInfo)Activator.CreateInstance(attribute.Type);
            Console.WriteLine("About: " + info.DisplayName + " " + info.Version + " by " + info.Author + "\n" + info.Copyright + "\n" + info.WebsiteUri);
            // These two are not members of IPluginSupportInfo, so they are looked up by reflection
            // as public properties of the info class and printed only when that class has them.
            foreach (string name in new[] { "plugin_browser_Keywords", "plugin_browser_Description" })
            {
                PropertyInfo property = attribute.Type.GetProperty(name);
                if (property != null)
                {
                    Console.WriteLine(name + ": " + property.GetValue(info));
                }
            }
        }

        private static void PrintControl(PropertyControlInfo control)
        {
            // A control whose display name is empty, such as a check box that carries its text in
            // Description, is labelled from its description instead.
            string label = (string)control.ControlProperties[ControlInfoPropertyNames.DisplayName].Value;
            if (label == string.Empty)
            {
                label = (string)control.ControlProperties[ControlInfoPropertyNames.Description].Value;
            }
            Property property = control.Property;
            string detail = "";
            if (property is Int32Property)
            {
                detail = " (" + ((Int32Property)property).MinValue + ".." + ((Int32Property)property).MaxValue + ")";
            }
            else if (property is StaticListChoiceProperty)
            {
                // Each choice is listed as "value = display name", falling back to the value's own
                // text where no display name was set.
                detail = " (" + string.Join(", ", ((StaticListChoiceProperty)property).ValueChoices.Select(c => c + " = "
                    + (control.ValueDisplayNames.ContainsKey(c) ? control.ValueDisplayNames[c] : c.ToString()))) + ")";
            }
            Console.WriteLine("  " + property.Name + " \"" + label + "\": " + property.Value + detail);
        }

        private static Bitmap Blank(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
            }
            return bitmap;
        }

        private static Surface ToSurface(Bitmap bitmap)
        {
            Surface surface = new Surface(bitmap.Width, bitmap.Height);
            for (int y = 0; y < bitmap.Height; ++y)
            {
                for (int x = 0; x < bitmap.Width; ++x)
                {
                    Color c = bitmap.GetPixel(x, y);
                    surface[x, y] = new ColorBgra { B = c.B, G = c.G, R = c.R, A = c.A };
                }
            }
            return surface;
        }

        private static Bitmap ToBitmap(Surface surface)
        {
            Bitmap bitmap = new Bitmap(surface.Width, surface.Height);
            for (int y = 0; y < surface.Height; ++y)
            {
                for (int x = 0; x < surface.Width; ++x)
                {
                    ColorBgra c = surface[x, y];
                    // Color.FromArgb takes alpha first, then red, green and blue; the default
                    // bitmap format keeps alpha, so the PNG keeps the effect's transparency.
                    bitmap.SetPixel(x, y, Color.FromArgb(c.A, c.R, c.G, c.B));
                }
            }
            return bitmap;
        }
    }
}
