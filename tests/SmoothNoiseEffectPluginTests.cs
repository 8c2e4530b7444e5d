/*
 * Tests the SmoothNoise effect by driving it as the editor would. A fresh effect gets a primary
 * colour and name/value settings on a token, then SetRenderInfo, then parallel Render calls over
 * row bands of a fixed 60x60 gradient. Outputs are compared pixel by pixel with Same, or measured
 * with NeighbourDifferences, whose largest and summed red steps stand for how smooth an image is.
 * The metadata tests read the menu entry, support-info attribute, dialog controls and window
 * properties without rendering.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using SmoothNoiseEffect;
using Xunit;

namespace SmoothNoiseEffect.Tests
{
    /// <summary>
    /// Drives the plug-in as the editor does. The noise grid is static and shared by every
    /// instance, so all the tests stay in this one class and never run in parallel.
    /// </summary>
    public class SmoothNoiseEffectPluginTests
    {
        /// <summary>
        /// Size must be a multiple of the band height given to RenderInBands: with bands of 7 rows,
        /// 60 / 7 gives 8 bands covering 56 rows, and the last 4 rows would stay all-zero pixels.
        /// </summary>
        private const int Size = 60;

        /// <summary>
        /// Red rises 4 a column and green 4 a row, reaching 236 at index 59, so every value fits a
        /// byte; blue stays 128 and alpha stays 200, which the alpha test checks for.
        /// </summary>
        private static Surface Source()
        {
            Surface surface = new Surface(Size, Size);
            for (int y = 0; y < Size; ++y)
            {
                for (int x = 0; x < Size; ++x)
                {
                    surface[x, y] = new ColorBgra { B = 128, G = (byte)(y * 4), R = (byte)(x * 4), A = 200 };
                }
            }
            return surface;
        }

        /// <summary>
        /// One band of all 60 rows, so there is a single Render call.
        /// </summary>
        private static Surface Render(ColorBgra primaryColor, params object[] nameValues)
        {
            return RenderInBands(primaryColor, Size, nameValues);
        }

        /// <summary>
        /// Renders in bands of the given rows, several at once on worker threads, as the editor does.
        /// </summary>
        private static Surface RenderInBands(ColorBgra primaryColor, int rows, params object[] nameValues)
        {
            SmoothNoiseEffectPlugin effect = new SmoothNoiseEffectPlugin();
            effect.EnvironmentParameters.PrimaryColor = primaryColor;
            // The token wraps a fresh property collection, so each render starts from the defaults
            // and differs only in the given pairs.
            PropertyBasedEffectConfigToken token = new PropertyBasedEffectConfigToken(effect.CreatePropertyCollection());
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                // nameValues alternates name and value, so its length must be even; each value
                // must be of the type the property stores (a boxed int, a bool or an enum member),
                // or setting it throws.
                token.SetPropertyValue(nameValues[i], nameValues[i + 1]);
            }
            Surface dst = new Surface(Size, Size);
            // A new source for each render, so no run sees another run's pixels.
            effect.SetRenderInfo(token, new RenderArgs(dst), new RenderArgs(Source()));
            // Band i covers rows i*rows up to (i+1)*rows: rows 1 gives 60 one-row bands, rows 2
            // gives 30.
            Rectangle[] bands = Enumerable.Range(0, Size / rows).Select(i => new Rectangle(0, i * rows, Size, rows)).ToArray();
            Parallel.For(0, bands.Length, i => effect.Render(bands, i, 1));
            return dst;
        }

        private static Surface Render(params object[] nameValues)
        {
            return Render(ColorBgra.FromBgr(0, 0, 0), nameValues);
        }

        /// <summary>
        /// Compares row by row; ColorBgra's default struct equality compares all four channels.
        /// </summary>
        private static bool Same(Surface a, Surface b)
        {
            return Pixels(a).SequenceEqual(Pixels(b));
        }

        private static ColorBgra[] Pixels(Surface s)
        {
            // Index i maps to x = i % width and y = i / width, so on a 60-wide surface 61 gives
            // (1, 1).
            return Enumerable.Range(0, s.Width * s.Height).Select(i => s[i % s.Width, i / s.Width]).ToArray();
        }

        /// <summary>
        /// The largest difference in red between a pixel and its right or lower neighbour, and
        /// their sum over the surface.
        /// </summary>
        private static int[] NeighbourDifferences(Surface s)
        {
            // Only pixels with both a right and a lower neighbour are visited, so 59 * 59 * 2 =
            // 6962 differences are summed, at most 6962 * 255, well inside int.
            int max = 0;
            int sum = 0;
            for (int y = 0; y < s.Height - 1; ++y)
            {
                for (int x = 0; x < s.Width - 1; ++x)
                {
                    foreach (ColorBgra n in new[] { s[x + 1, y], s[x, y + 1] })
                    {
                        int d = Math.Abs(s[x, y].R - n.R);
                        max = Math.Max(max, d);
                        sum += d;
                    }
                }
            }
            return new[] { max, sum };
        }

        [Fact]
        public void SupportInfoComesFromTheAttributeAndTheAssembly()
        {
            PluginSupportInfoAttribute attribute = (PluginSupportInfoAttribute)Attribute.GetCustomAttribute(typeof(SmoothNoiseEffectPlugin), typeof(PluginSupportInfoAttribute));
            IPluginSupportInfo info = (IPluginSupportInfo)Activator.CreateInstance(attribute.Type);

            // Both the attribute's own DisplayName and the one the created info object reports
            // must give the name.
            Assert.Equal("SmoothNoise", attribute.DisplayName);
            Assert.Equal("SmoothNoise", info.DisplayName);
            Assert.Equal("MelraRio", info.Author);
            Assert.Equal(SmoothNoiseEffectPlugin.StaticCopyright, info.Copyright);
            Assert.Equal(new Version(1, 0, 0, 0), info.Version);
        }

        [Fact]
        public void MenuEntryIsConfigurableUnderNoiseWithItsIcon()
        {
            SmoothNoiseEffectPlugin effect = new SmoothNoiseEffectPlugin();

            Assert.Equal("Smooth Noise", effect.Name);
            Assert.Equal("Noise", effect.SubMenuName);
            Assert.True(effect.Image.Width > 0);
            // Equal rather than a mask test, so no flag other than Configurable may be set.
            Assert.Equal(EffectFlags.Configurable, effect.EffectFlags);
        }

        [Fact]
        public void DialogShowsEnglishLabelsChoicesTitleAndHelp()
        {
            SmoothNoiseEffectPlugin effect = new SmoothNoiseEffectPlugin();
            ControlInfo configUI = effect.CreateConfigUI(effect.CreatePropertyCollection());
            PropertyCollection window = effect.CreateWindowProperties();
            PropertyControlInfo colored = configUI.FindControlForPropertyName(SmoothNoiseEffectPlugin.PropertyNames.cbColored);
            PropertyControlInfo mode = configUI.FindControlForPropertyName(SmoothNoiseEffectPlugin.PropertyNames.lbMode);

            // The name is given as text here and as enum values below; both work because property
            // names are kept as text.
            Assert.Equal("Noise Width", configUI.FindControlForPropertyName("isNoiseW").ControlProperties[ControlInfoPropertyNames.DisplayName].Value);
            // The check box has an empty display name and carries its text in Description, which
            // is the case the host's label fallback handles.
            Assert.Equal(string.Empty, colored.ControlProperties[ControlInfoPropertyNames.DisplayName].Value);
            Assert.Equal("Colored", colored.ControlProperties[ControlInfoPropertyNames.Description].Value);
            // Display names are read in the order of the choices, so this also fixes that order.
            Assert.Equal(new[] { "smooth", "turbulences" }, ((StaticListChoiceProperty)mode.Property).ValueChoices.Select(c => mode.ValueDisplayNames[c]));
            Assert.Equal("Smooth Noise", window[ControlInfoPropertyNames.WindowTitle].Value);
            Assert.Equal(WindowHelpContentType.PlainText, window[ControlInfoPropertyNames.WindowHelpContentType].Value);
            Assert.Equal("Smooth Noise V1.0.0.0\n\nFractal SmoothNoise with parameters to travel in.\n\n" + SmoothNoiseEffectPlugin.StaticCopyright,
                window[ControlInfoPropertyNames.WindowHelpContent].Value);
        }

        [Fact]
        public void SameSeedRepeatsTheImageAndAnotherSeedChangesIt()
        {
            // Every render builds a new effect, so repeating seed 7 must rebuild the same noise,
            // not reuse an instance's state.
            Surface first = Render("isReseed", 7, "isNoiseW", 1000, "isNoiseH", 1000);

            Assert.True(Same(first, Render("isReseed", 7, "isNoiseW", 1000, "isNoiseH", 1000)));
            Assert.False(Same(first, Render("isReseed", 8, "isNoiseW", 1000, "isNoiseH", 1000)));
            // Seed 7's large grid is built again while rows render on several threads at once.
            Assert.True(Same(first, RenderInBands(ColorBgra.FromBgr(0, 0, 0), 1, "isReseed", 7, "isNoiseW", 1000, "isNoiseH", 1000)));
        }

        [Fact]
        public void MixZeroKeepsTheSource()
        {
            // At mix 0 the output must equal the source exactly, in every channel of every pixel.
            Assert.True(Same(Source(), Render("isMix", 0)));
        }

        [Fact]
        public void ColoredGivesColourAndKeepsAlpha()
        {
            ColorBgra[] pixels = Pixels(Render("isMix", 100, "cbColored", true));

            // At least one pixel must have unequal colour channels, and every alpha must stay the
            // source's 200.
            Assert.Contains(pixels, c => c.R != c.G || c.G != c.B);
            Assert.All(pixels, c => Assert.Equal(200, c.A));
        }

        [Fact]
        public void TvNoiseChangesTheImageWithoutWrappingRound()
        {
            // The first assert only shows that the TV-noise option has an effect. The bound in the
            // second, 3 * 128 / 5 + 1 = 77 in integer arithmetic, is the one the turbulence test
            // allows for three octaves.
            Assert.False(Same(Render("cbNoise", false), Render("cbNoise", true)));
            // TV noise goes below zero; it turns black there rather than wrapping round to white.
            Assert.InRange(NeighbourDifferences(Render("cbNoise", true, "isMix", 100, "lbMode", SmoothNoiseEffectPlugin.lbModeOptions.lbModeOption2))[0], 0, 3 * 128 / 5 + 1);
        }

        [Fact]
        public void GridLinesTakeThePrimaryColourOnlyWithMoreThanOneCell()
        {
            ColorBgra red = ColorBgra.FromBgr(0, 0, 255);
            // Red is opaque (FromBgr sets alpha 255), and equality covers alpha, so line pixels
            // must be written fully opaque even though the source alpha is 200.
            Surface grid = Render(red, "cbGrid", true, "isCellW", 2, "isCellH", 2);
            // With a noise width of 1 there is a single cell, so no pixel may be red.
            Surface single = Render(red, "cbGrid", true, "isNoiseW", 1);

            // The period is 20 cells of 2 pixels, so lines fall on x and y 0 and 40.
            Assert.Equal(red, grid[40, 13]);
            Assert.Equal(red, grid[13, 0]);
            // (13, 13) lies on neither line, so it must not take the primary colour.
            Assert.NotEqual(red, grid[13, 13]);
            Assert.DoesNotContain(red, Pixels(single));
        }

        [Fact]
        public void BlurLowersTheDifferenceBetweenNeighbours()
        {
            // The summed difference, not the maximum, so the blur must lower overall roughness,
            // not only the largest step.
            Assert.True(NeighbourDifferences(Render("isBlur", 3))[1] < NeighbourDifferences(Render("isBlur", 0))[1]);
            // Bands rendered on their own, several at once, blur as the whole image does.
            Assert.True(Same(Render("isBlur", 3), RenderInBands(ColorBgra.FromBgr(0, 0, 0), 2, "isBlur", 3)));
        }

        /// <summary>
        /// Second differences along a row are zero on a straight line: for red values 10, 20 and
        /// 30, 10 - 2*20 + 30 = 0. The check runs x from 1 to 58 and skips multiples of 5, where
        /// one octave's slope may change at a cell edge, so a value above 2 elsewhere shows that
        /// finer octaves add detail.
        /// </summary>
        [Fact]
        public void TurbulenceAddsDetailWithinCellsWithoutSeams()
        {
            // Mix 100 gives the noise alone, with no source colour blended in.
            Surface turbulence = Render("lbMode", SmoothNoiseEffectPlugin.lbModeOptions.lbModeOption2, "isMix", 100);

            // Each of the three octaves, at 5, 2.5 and 1.25 pixels a cell, moves at most 128 / 5 a pixel.
            Assert.InRange(NeighbourDifferences(turbulence)[0], 0, 3 * 128 / 5 + 1);
            // One octave alone would change linearly along a row within each 5-pixel cell.
            Assert.Contains(Enumerable.Range(1, Size - 2).Where(x => x % 5 != 0),
                x => Math.Abs(turbulence[x - 1, 7].R - 2 * turbulence[x, 7].R + turbulence[x + 1, 7].R) > 2);
        }
    }
}
