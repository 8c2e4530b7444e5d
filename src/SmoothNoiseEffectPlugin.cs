/*
 * Fills pixels with value noise: a static grid of random values is sampled with wraparound
 * bilinear interpolation, at one scale or summed over halving scales, and the level is blended
 * with the source as grey or as a sine colour. OnSetRenderInfo copies the dialog values into
 * instance fields, and OnRender passes each rectangle to Render. Render takes a lock and rebuilds
 * the shared grid through Rand and generateNoise when the seed, grid size or noise kind changed,
 * then writes pixels. With blur set, pixels go to a full-size side surface and the built-in
 * Gaussian blur writes the destination.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Globalization;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace SmoothNoiseEffect
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "SmoothNoise")]
    public class SmoothNoiseEffectPlugin : PropertyBasedEffect
    {
        /// <summary>
        /// Phase offsets of a half and a quarter turn, used by DoubleToColorSin.
        /// </summary>
        private const double FULL_PI = Math.PI;
        private const double HALF_PI = Math.PI / 2;

        /// <summary>
        /// Each name keys one property: OnCreatePropertyCollection defines it, OnCreateConfigUI
        /// labels it and OnSetRenderInfo reads it back into the field of the same name.
        /// </summary>
        public enum PropertyNames
        {
            isNoiseW,
            isNoiseH,
            isReseed,
            lbMode,
            isCellW,
            isCellH,
            isMix,
            isBlur,
            cbColored,
            cbNoise,
            cbGrid
        }

        /// <summary>
        /// Dialog values copied in OnSetRenderInfo; they keep their zero defaults until it runs.
        /// </summary>
        private int isNoiseW = 0;
        private int isNoiseH = 0;
        private int isReseed = 0;
        private byte lbMode = 0;
        private int isCellW = 0;
        private int isCellH = 0;
        private int isMix = 0;
        private int isBlur = 0;
        private bool cbColored = false;
        private bool cbNoise = false;
        private bool cbGrid = false;
        /// <summary>
        /// Full-canvas buffer that receives the unblurred noise when isBlur is above 0; null
        /// otherwise.
        /// </summary>
        private Surface blurSource;

        /// <summary>
        /// Cast to byte in OnSetRenderInfo: lbModeOption1 becomes 0, the single-scale smoothNoise
        /// case in Render, and lbModeOption2 becomes 1, the turbulence case.
        /// </summary>
        public enum lbModeOptions
        {
            lbModeOption1,
            lbModeOption2
        }

        /// <summary>
        /// Read once when the class is initialized, so StaticName, StaticCopyright and the dialog
        /// labels use the culture current at that moment, while StaticDescription reads the culture
        /// on each call. EnglishName equals "French" or "Russian" only for the neutral culture; a
        /// specific one such as French (France) gets the English text.
        /// </summary>
        public static string CICC = CultureInfo.CurrentUICulture.EnglishName;

        public static string StaticName
        {
            get
            {
                if (CICC == "French") return "Bruit adouci";
                if (CICC == "Russian") return "ru";
                return "Smooth Noise";
            }
        }

        public static string StaticDescription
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
                        return "Fractal SmoothNoise with parameters to travel in."; 
                }
            }
        }

        public static string StaticCopyright
        {
            get
            {
                if (CICC == "French") return "Copyright \u00a92017 par MelraRio\nTous droits r\u00e9serv\u00e9s.";
                if (CICC == "Russian") return "Copyright \u00a9MelraRio, 2017\n\u0412\u0441\u0435 \u043f\u0440\u0430\u0432\u0430 \u0437\u0430\u0449\u0438\u0442\u0435\u043d\u044b.";
                return "Copyright \u00a92017 by MelraRio\nAll rights reserved.";
            }
        }

        public static Image StaticIcon
        {
            get
            {
                // Loads the embedded image resource named relative to the namespace of this type;
                // the constructor throws if no such resource exists.
                return new Bitmap(typeof(SmoothNoiseEffectPlugin), "SmoothNoise.png");
            }
        }

        public static string SubmenuName
        {
            get
            {
                return SubmenuNames.Noise;
            }
        }

        /// <summary>
        /// The Configurable flag makes the host show the dialog built by OnCreateConfigUI.
        /// </summary>
        public SmoothNoiseEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, EffectFlags.Configurable)
        {
        }

        /// <summary>
        /// Random behind the grid: Rand creates it from GetSeed when it is null, and Render sets it
        /// to null to force a new seed and a rebuilt grid.
        /// </summary>
        [ThreadStatic]
        private Random rnd;
		
        /// <summary>
        /// Shared by all instances and render calls, indexed [x, y] and sized noiseWidth by
        /// noiseHeight; replaced only inside Rand, which Render calls while holding initLock.
        /// </summary>
        private static double[,] noise;
        /// <summary>
        /// Settings the current grid was built with; Render compares them with the dialog fields to
        /// decide whether to rebuild.
        /// </summary>
        private static int reseed;
        private static int noiseHeight;
        private static int noiseWidth;
        private static bool noiseS;
        /// <summary>
        /// False means the grid is stale; Render clears it when any setting changed, and Rand sets
        /// it back to true.
        /// </summary>
        private static bool init = false;
        private static readonly object initLock = new object();

        /// <summary>
        /// The ranges keep grid and cell sizes at least 1, so the modulo and division in Render and
        /// smoothNoise never meet zero. A reseed of 0 makes GetSeed use a time-based seed, while
        /// any other value gives the same grid on every rebuild; mix and blur run from 0 to 100.
        /// </summary>
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>();
            props.Add(new Int32Property(PropertyNames.isNoiseW, 20, 1, 1000));
            props.Add(new Int32Property(PropertyNames.isNoiseH, 20, 1, 1000));
            props.Add(new Int32Property(PropertyNames.isReseed, 10, 0, 100000));
            props.Add(StaticListChoiceProperty.CreateForEnum<lbModeOptions>(PropertyNames.lbMode, lbModeOptions.lbModeOption1, false));
            props.Add(new Int32Property(PropertyNames.isCellW, 5, 1, 100));
            props.Add(new Int32Property(PropertyNames.isCellH, 5, 1, 100));
            props.Add(new Int32Property(PropertyNames.isMix, 50, 0, 100));
            props.Add(new Int32Property(PropertyNames.isBlur, 0, 0, 100));
            props.Add(new BooleanProperty(PropertyNames.cbColored, false));
            props.Add(new BooleanProperty(PropertyNames.cbNoise, false));
            props.Add(new BooleanProperty(PropertyNames.cbGrid, false));

            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            // The three check boxes get an empty caption here and their visible text through
            // Description in the branches below.
            ControlInfo configUI = CreateDefaultConfigUI(props);
            
            configUI.SetPropertyControlValue(PropertyNames.cbColored, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.cbNoise, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.cbGrid, ControlInfoPropertyNames.DisplayName, string.Empty);

            // Looked up once and used in each branch to rename the two list entries.
            PropertyControlInfo lbModeCI = configUI.FindControlForPropertyName(PropertyNames.lbMode);
            // Same CICC test as StaticName; the Russian branch sets the same English labels as the
            // default branch.
            if (CICC == "French")
            {
                configUI.SetPropertyControlValue(PropertyNames.isNoiseW, ControlInfoPropertyNames.DisplayName, "Largeur de bruit");
                configUI.SetPropertyControlValue(PropertyNames.isNoiseH, ControlInfoPropertyNames.DisplayName, "Hauteur de bruit");
                configUI.SetPropertyControlValue(PropertyNames.isReseed, ControlInfoPropertyNames.DisplayName, "Reseed");
                configUI.SetPropertyControlValue(PropertyNames.lbMode, ControlInfoPropertyNames.DisplayName, "Mode de bruit");
                lbModeCI.SetValueDisplayName(lbModeOptions.lbModeOption1, "adouci");
                lbModeCI.SetValueDisplayName(lbModeOptions.lbModeOption2, "turbulences");
                configUI.SetPropertyControlValue(PropertyNames.isCellW, ControlInfoPropertyNames.DisplayName, "Largeur de Cellule");
                configUI.SetPropertyControlValue(PropertyNames.isCellH, ControlInfoPropertyNames.DisplayName, "Hauteur de Cellule");
                configUI.SetPropertyControlValue(PropertyNames.isMix, ControlInfoPropertyNames.DisplayName, "Mixage");
                configUI.SetPropertyControlValue(PropertyNames.isBlur, ControlInfoPropertyNames.DisplayName, "Flou");
                configUI.SetPropertyControlValue(PropertyNames.cbColored, ControlInfoPropertyNames.Description, "Coloré");
                configUI.SetPropertyControlValue(PropertyNames.cbNoise, ControlInfoPropertyNames.Description, "Bruit TV");
                configUI.SetPropertyControlValue(PropertyNames.cbGrid, ControlInfoPropertyNames.Description, "Grille");
            }
            else if (CICC == "Russian")
            {
                configUI.SetPropertyControlValue(PropertyNames.isNoiseW, ControlInfoPropertyNames.DisplayName, "Noise Width");
                configUI.SetPropertyControlValue(PropertyNames.isNoiseH, ControlInfoPropertyNames.DisplayName, "Noise Height");
                configUI.SetPropertyControlValue(PropertyNames.isReseed, ControlInfoPropertyNames.DisplayName, "Reseed");
                configUI.SetPropertyControlValue(PropertyNames.lbMode, ControlInfoPropertyNames.DisplayName, "Noise Mode");
                lbModeCI.SetValueDisplayName(lbModeOptions.lbModeOption1, "smooth");
                lbModeCI.SetValueDisplayName(lbModeOptions.lbModeOption2, "turbulences");
                configUI.SetPropertyControlValue(PropertyNames.isCellW, ControlInfoPropertyNames.DisplayName, "Cell Width");
                configUI.SetPropertyControlValue(PropertyNames.isCellH, ControlInfoPropertyNames.DisplayName, "Cell Height");
                configUI.SetPropertyControlValue(PropertyNames.isMix, ControlInfoPropertyNames.DisplayName, "Effect Mix");
                configUI.SetPropertyControlValue(PropertyNames.isBlur, ControlInfoPropertyNames.DisplayName, "Blur");
                configUI.SetPropertyControlValue(PropertyNames.cbColored, ControlInfoPropertyNames.Description, "Colored");
                configUI.SetPropertyControlValue(PropertyNames.cbNoise, ControlInfoPropertyNames.Description, "TV Noise");
                configUI.SetPropertyControlValue(PropertyNames.cbGrid, ControlInfoPropertyNames.Description, "Grid");
            }
            else
            {
                configUI.SetPropertyControlValue(PropertyNames.isNoiseW, ControlInfoPropertyNames.DisplayName, "Noise Width");
                configUI.SetPropertyControlValue(PropertyNames.isNoiseH, ControlInfoPropertyNames.DisplayName, "Noise Height");
                configUI.SetPropertyControlValue(PropertyNames.isReseed, ControlInfoPropertyNames.DisplayName, "Reseed");
                configUI.SetPropertyControlValue(PropertyNames.lbMode, ControlInfoPropertyNames.DisplayName, "Noise Mode");
                lbModeCI.SetValueDisplayName(lbModeOptions.lbModeOption1, "smooth");
                lbModeCI.SetValueDisplayName(lbModeOptions.lbModeOption2, "turbulences");
                configUI.SetPropertyControlValue(PropertyNames.isCellW, ControlInfoPropertyNames.DisplayName, "Cell Width");
                configUI.SetPropertyControlValue(PropertyNames.isCellH, ControlInfoPropertyNames.DisplayName, "Cell Height");
                configUI.SetPropertyControlValue(PropertyNames.isMix, ControlInfoPropertyNames.DisplayName, "Effect Mix");
                configUI.SetPropertyControlValue(PropertyNames.isBlur, ControlInfoPropertyNames.DisplayName, "Blur");
                configUI.SetPropertyControlValue(PropertyNames.cbColored, ControlInfoPropertyNames.Description, "Colored");
                configUI.SetPropertyControlValue(PropertyNames.cbNoise, ControlInfoPropertyNames.Description, "TV Noise");
                configUI.SetPropertyControlValue(PropertyNames.cbGrid, ControlInfoPropertyNames.Description, "Grid");
            }

            return configUI;
        }

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            isNoiseW = newToken.GetProperty<Int32Property>(PropertyNames.isNoiseW).Value;
            isNoiseH = newToken.GetProperty<Int32Property>(PropertyNames.isNoiseH).Value;
            isReseed = newToken.GetProperty<Int32Property>(PropertyNames.isReseed).Value;
            // The choice value is the enum, converted to int and narrowed to byte, giving 0 or 1
            // for the switch in Render.
            lbMode = (byte)(int)newToken.GetProperty<StaticListChoiceProperty>(PropertyNames.lbMode).Value;
            isCellW = newToken.GetProperty<Int32Property>(PropertyNames.isCellW).Value;
            isCellH = newToken.GetProperty<Int32Property>(PropertyNames.isCellH).Value;
            isMix = newToken.GetProperty<Int32Property>(PropertyNames.isMix).Value;
            isBlur = newToken.GetProperty<Int32Property>(PropertyNames.isBlur).Value;
            cbColored = newToken.GetProperty<BooleanProperty>(PropertyNames.cbColored).Value;
            cbNoise = newToken.GetProperty<BooleanProperty>(PropertyNames.cbNoise).Value;
            cbGrid = newToken.GetProperty<BooleanProperty>(PropertyNames.cbGrid).Value;
            // Allocated at full canvas size on each call, so every Render call on this instance
            // writes into the same buffer, each within its own widened rect.
            blurSource = isBlur > 0 ? new Surface(srcArgs.Surface.Width, srcArgs.Surface.Height) : null;

            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
        }

        protected override void OnCustomizeConfigUIWindowProperties( PropertyCollection props )
        {
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.PlainText;

            Version vs = Assembly.GetExecutingAssembly().GetName().Version;
            string strV = " V"+vs.Major+"."+vs.Minor+"."+vs.Build+"."+vs.Revision+"\n\n"+StaticDescription+"\n";
            props[ControlInfoPropertyNames.WindowTitle].Value = StaticName;
            props[ControlInfoPropertyNames.WindowHelpContent].Value = StaticName+strV+"\n"+StaticCopyright;

            base.OnCustomizeConfigUIWindowProperties(props);
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            if (length == 0) return;
            // Renders rois[startIndex] through rois[startIndex + length - 1] one after another.
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }
		
        /// <summary>
        /// Fills every cell of noise, so noise must already be allocated at noiseWidth by
        /// noiseHeight and rnd must be set; Rand does both just before calling it. The Rand calls
        /// made from here then find rnd set, so they only draw numbers and do not start another
        /// rebuild.
        /// </summary>
        private void generateNoise()
        {
			if(cbNoise)
			{
				// The filter states start at zero on each rebuild and carry from cell to cell
				// along x and on into the next row, so neighbouring cells are correlated. Values
				// can fall below zero; Render clamps the resulting level to 0.
				double p1 = 0.0, p2 = 0.0, p3 = 0.0, p4 = 0.0, p5 = 0.0, p6 = 0.0, p7 = 0.0;
									
				for(int j = 0; j < noiseHeight; ++j) 
				{					
					for(int i = 0; i < noiseWidth; ++i) 
					{
						// Maps [0, 1) to [-1, 1).
						double white = Rand() * 2 - 1;
							
						p1 = 0.99886 * p1 + white * 0.0555179;
						p2 = 0.99332 * p2 + white * 0.0750759;
						p3 = 0.96900 * p3 + white * 0.1538520;
						p4 = 0.86650 * p4 + white * 0.3104856;
						p5 = 0.55000 * p5 + white * 0.5329522;
						p6 = -0.7616 * p6 - white * 0.0168980;
						noise[i, j] = p1 + p2 + p3 + p4 + p5 + p6 + p7 + white * 0.5362;
						noise[i, j] *= 0.11; // (roughly) compensate for gain
						// p7 holds this cell's scaled white value and is added in one cell later.
						p7 = white * 0.115926;
					}						
				}				
			}
			else 
			{
				for(int j = 0; j < noiseHeight; ++j) 
				{					
					for(int i = 0; i < noiseWidth; ++i) 
					{
						// Independent values in [0, 1), so smoothNoise results also stay in [0,
						// 1).
						noise[i, j] = Rand();
					}
				}					
			}
        }

        /// <summary>
        /// With reseed 10 the seed is 10 and every rebuild gives the same grid. With reseed 0 the
        /// seed combines the tick count with the thread id, so it usually changes from run to run.
        /// If that expression throws, the catch leaves the seed at 0.
        /// </summary>
        private static int GetSeed()
        {
            int n = 0;

            if (reseed == 0)
            {
                try
                {
                    n = Environment.TickCount * Thread.CurrentThread.ManagedThreadId;
                }
                catch
                {
                }
            }
            else
            {
                n = reseed;
            }

            return n;
        }

        /// <summary>
        /// Builds the grid lazily: when rnd is null it seeds a new Random, allocates noise at the
        /// stored size and fills it. Each call returns a value in [0, 1).
        /// </summary>
        private double Rand()
        {
            if (rnd == null)
            {
                rnd = new Random(GetSeed());

                // Uses noiseWidth and noiseHeight, so Render must store the new sizes before
                // calling Rand.
                noise = new double[noiseWidth, noiseHeight];
                generateNoise();
            }

            // Marks the grid as current; Render clears this again when a setting changes.
            init = true;

            return rnd.NextDouble();
        }

        /// <summary>
        /// Blends cell (x1, y1) with the cell one to the left and the cell one above, wrapping at
        /// the grid edges. For dx = 3.25 and noiseWidth 20, fractX is 0.25, x1 is 3 and x2 is 2, so
        /// column 3 gets weight 0.25 and column 2 weight 0.75; dx = -1 wraps x1 to 19.
        /// </summary>
        private double smoothNoise(double dx, double dy) 
        {
            //get fractional part of x and y
            double fractX = dx - Math.Floor(dx);
            double fractY = dy - Math.Floor(dy);

            //wrap around
            int x1 = ((int)(Math.Floor(dx)) + noiseWidth) % noiseWidth;
            int y1 = ((int)(Math.Floor(dy)) + noiseHeight) % noiseHeight;

            //neighbor values
            int x2 = (x1 + noiseWidth - 1) % noiseWidth;
            // At y1 = 0 the neighbour wraps to the last row, noiseHeight - 1, and x2 wraps the
            // same way.
            int y2 = (y1 + noiseHeight - 1) % noiseHeight;

            //smooth the noise with bilinear interpolation
            double value = 0.0;
            // The four weights sum to 1, so the result stays within the range of the four cell
            // values.
            value += fractX       * fractY       * noise[x1, y1];
            value += (1 - fractX) * fractY       * noise[x2, y1];
            value += fractX       * (1 - fractY) * noise[x1, y2];
            value += (1 - fractX) * (1 - fractY) * noise[x2, y2];

            return value;
        }

        private double turbulence(double dx, double dy, double sizex, double sizey) 
        {
            double value = 0.0;
            // size is the mean cell side. The first pass divides dx by sizex and dy by sizey
            // exactly, and later passes divide by smaller factors, which samples finer detail.
            double size = (sizex + sizey) / 2.0;
            double initialSize = size;

            // Each pass samples cells half as large as the one before, at half its weight, until
            // the weight is below 1. With cells 5 by 5 the passes sample cells of 5, 2.5 and 1.25
            // pixels with weights 5, 2.5 and 1.25, so the result stays below 128 * 8.75 / 5 = 224.
            // With cells 1 by 1 there is one pass, giving 128v.
            while(size >= 1.0)
            {
                value += smoothNoise(dx / (sizex * size / initialSize), dy / (sizey * size / initialSize)) * size;
                size /= 2.0;
            }

            // Dividing by initialSize scales the weighted sum back down, as in the example above.
            return(128.0 * value / initialSize);
        }

        /// <summary>
        /// Three sines a quarter and a half turn apart. The byte input is taken as radians, so the
        /// colour cycles about every 6.28 steps. Output stays within 1..255. For example, hue = 0
        /// gives red 128, green 255 and blue 128.
        /// </summary>
        private ColorBgra DoubleToColorSin(double hue) 
        {
            int max = 128;
            int amp = 127;

            int red, blue, green;
            red   = max + (int)(amp * Math.Sin(hue));
            green = max + (int)(amp * Math.Sin(HALF_PI + hue));
            blue  = max + (int)(amp * Math.Sin(FULL_PI + hue));

            // FromBgr takes blue, green and red in that order.
            return ColorBgra.FromBgr(blue.ClampToByte(), green.ClampToByte(), red.ClampToByte());
        }

        private void Render(Surface dst, Surface src, Rectangle rect)
        {
            int x = 0;
            int y = 0;

            // Render threads run at once, so one at a time checks the settings and rebuilds the
            // grid while the others wait.
            lock (initLock)
            {
                // Any change of seed, grid size or noise kind marks the grid stale.
                if (reseed != isReseed) init = false;
                if (noiseHeight != isNoiseH) init = false;
                if (noiseWidth != isNoiseW) init = false;
                if (noiseS != cbNoise) init = false;

                // Stored before Rand runs, because Rand sizes and seeds the grid from these
                // fields.
                reseed = isReseed;
                noiseHeight = isNoiseH;
                noiseWidth = isNoiseW;
                noiseS = cbNoise;

                if (!init) 
                {
                    // Setting rnd to null makes Rand seed again and rebuild; if isReseed is
                    // non-zero, the rebuilt grid is the same for the same sizes and noise kind.
                    rnd = null;
                    Rand();
                }
            }

            byte i = 0;

            // isMix 0..100 becomes 0.0..1.0, so 50 gives an even blend.
            double colorMix = isMix / 100.0;
            // Colour used for the grid lines.
            ColorBgra primColor = EnvironmentParameters.PrimaryColor;

            bool drawline = false;

            // The real destination and rect are kept for the blur pass at the end.
            Surface blurDst = dst;
            Rectangle blurRect = rect;
            if (isBlur > 0)
            {
                // The noise goes to blurSource over the rect widened by the blur radius, so the blur
                // reads finished, unblurred noise on every side, also across the edges of rects
                // that other threads render.
                dst = blurSource;
                // For rect (100, 0, 50, 50) and blur 5, inflating gives (95, -5, 60, 60), and
                // clipping to the canvas gives (95, 0, 60, 55).
                rect = Rectangle.Intersect(Rectangle.Inflate(rect, isBlur, isBlur), new Rectangle(0, 0, src.Width, src.Height));
            }

            if (cbGrid)
            {
                // Grid lines are drawn only when the grid has at least two cells each way.
                if (noiseWidth > 1 && noiseHeight > 1) drawline = true;
            }

            for (int pixelY = rect.Top; pixelY < rect.Bottom; pixelY++)
            {
                if (IsCancelRequested) return;
                // Position within one tile of the repeating grid: with 20 cells of 5 pixels the
                // period is 100, so pixel 250 gives 50. Grid lines fall where x or y is 0, which
                // is once per tile rather than once per cell.
                y = pixelY % (noiseHeight * isCellH);
                for (int pixelX = rect.Left; pixelX < rect.Right; pixelX++)
                {
                    x = pixelX % (noiseWidth * isCellW);
                    ColorBgra cS = src[pixelX, pixelY];

                    if (drawline)
                    {
                        if (y == 0 || x == 0)
                        {
                            // Grid pixels take the primary colour and skip the noise and the mix.
                            cS = primColor;
                            dst[pixelX, pixelY] = cS;
                            continue;
                        }
                    }
                    switch (lbMode)
                    {
                        case 0:
                            // pixelX / isCellW is integer division, so smoothNoise gets whole
                            // numbers and its fractions are 0, and it returns the wrapped cell
                            // value noise[x1 - 1, y1 - 1] unchanged. The result is flat cells:
                            // with cells of 5, pixel 12 gives 2 and reads column 1. Plain noise
                            // times 256 gives levels 0..255 after clamping.
                            i = ((int)(256 * smoothNoise(pixelX / isCellW, pixelY / isCellH))).ClampToByte();
                            break;
                        case 1:
                            // Passes the pixel coordinates as doubles, so each pass interpolates
                            // inside the cells.
                            i = ((int)turbulence(pixelX, pixelY, isCellW, isCellH)).ClampToByte();
                            break;
                    }

                    if (cbColored) 
                    {
                        // The byte level is used directly as an angle in radians.
                        ColorBgra c = DoubleToColorSin(i);
                        // Linear blend truncated by the byte cast: with mix 0.5, noise red 255 and
                        // source red 100 give 177.5, which is stored as 177.
                        cS.R = (byte)(c.R * colorMix + (1 - colorMix) * cS.R);
                        cS.G = (byte)(c.G * colorMix + (1 - colorMix) * cS.G);
                        cS.B = (byte)(c.B * colorMix + (1 - colorMix) * cS.B);
                    }
                    else 
                    {
                        cS.R = (byte)(i * colorMix + (1 - colorMix) * cS.R);
                        cS.G = (byte)(i * colorMix + (1 - colorMix) * cS.G);
                        cS.B = (byte)(i * colorMix + (1 - colorMix) * cS.B);
                    }
                    // Alpha stays as it was in the source pixel.
                    dst[pixelX, pixelY] = cS;
                }
            }

            if (isBlur > 0)
            {
                // A new blur effect and a new token are built on each Render call.
                GaussianBlurEffect gbe = new GaussianBlurEffect();
                PropertyCollection propsG = gbe.CreatePropertyCollection();
                PropertyBasedEffectConfigToken parametersG = new PropertyBasedEffectConfigToken(propsG);
                parametersG.SetPropertyValue(GaussianBlurEffect.PropertyNames.Radius, isBlur);
                // Runs the built-in Gaussian blur with radius isBlur, from the noise in blurSource
                // into blurDst, over the given rect only.
                gbe.SetRenderInfo(parametersG, new RenderArgs(blurDst), new RenderArgs(blurSource));
                gbe.Render(new Rectangle[] { blurRect }, 0, 1);
            }
        }
    }
}
