// A plain stand-in for the image editor's API (namespace PaintDotNet.Effects), which is not here.
// It holds only the members that the plug-in and the host example call; the host drives an effect
// through the public methods below, in the order the editor would.
using System;
using System.Drawing;
using System.Linq;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.Effects
{
    [Flags]
    public enum EffectFlags
    {
        Configurable = 1
    }

    public static class SubmenuNames
    {
        public const string Noise = "Noise";
    }

    public class EffectEnvironmentParameters
    {
        public EffectEnvironmentParameters()
        {
            PrimaryColor = ColorBgra.FromBgr(0, 0, 0);
        }

        public ColorBgra PrimaryColor { get; set; }
    }

    public class PropertyBasedEffectConfigToken
    {
        private readonly PropertyCollection properties;

        public PropertyBasedEffectConfigToken(PropertyCollection properties)
        {
            this.properties = properties;
        }

        public T GetProperty<T>(object propertyName) where T : Property
        {
            return (T)properties[propertyName];
        }

        public void SetPropertyValue(object propertyName, object value)
        {
            properties[propertyName].Value = value;
        }
    }

    public abstract class PropertyBasedEffect
    {
        protected PropertyBasedEffect(string name, Image image, string subMenuName, EffectFlags effectFlags)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
            EffectFlags = effectFlags;
            EnvironmentParameters = new EffectEnvironmentParameters();
        }

        public string Name { get; private set; }
        public Image Image { get; private set; }
        public string SubMenuName { get; private set; }
        public EffectFlags EffectFlags { get; private set; }
        public EffectEnvironmentParameters EnvironmentParameters { get; private set; }
        public bool IsCancelRequested { get; set; }
        public RenderArgs DstArgs { get; private set; }
        public RenderArgs SrcArgs { get; private set; }

        public PropertyCollection CreatePropertyCollection()
        {
            return OnCreatePropertyCollection();
        }

        public ControlInfo CreateConfigUI(PropertyCollection props)
        {
            return OnCreateConfigUI(props);
        }

        /// <summary>
        /// The dialog window's own settings, as the effect customizes them.
        /// </summary>
        public PropertyCollection CreateWindowProperties()
        {
            PropertyCollection props = new PropertyCollection(new[]
            {
                new Property(ControlInfoPropertyNames.WindowTitle, Name),
                new Property(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.PlainText),
                new Property(ControlInfoPropertyNames.WindowHelpContent, string.Empty)
            });
            OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        public void SetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            DstArgs = dstArgs;
            SrcArgs = srcArgs;
            OnSetRenderInfo(token, dstArgs, srcArgs);
        }

        public void Render(Rectangle[] rois, int startIndex, int length)
        {
            OnRender(rois, startIndex, length);
        }

        protected static ControlInfo CreateDefaultConfigUI(PropertyCollection props)
        {
            return new ControlInfo(props);
        }

        protected abstract PropertyCollection OnCreatePropertyCollection();

        protected virtual ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            return CreateDefaultConfigUI(props);
        }

        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
        }

        protected virtual void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
        }

        protected abstract void OnRender(Rectangle[] rois, int startIndex, int length);
    }

    /// <summary>
    /// A Gaussian blur of the given radius over each rect. Source pixels outside the surface are
    /// taken from its nearest edge, and all that a rect reads is read before it writes, so the
    /// source and destination may be one surface.
    /// </summary>
    public class GaussianBlurEffect : PropertyBasedEffect
    {
        public enum PropertyNames
        {
            Radius
        }

        private int radius;

        /// <summary>
        /// This stub's Gaussian blur has no icon and no submenu, unlike the editor's own effect,
        /// which appears with an icon under its Blurs submenu.
        /// </summary>
        public GaussianBlurEffect()
            : base("Gaussian Blur", null, null, EffectFlags.Configurable)
        {
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            return new PropertyCollection(new[] { new Int32Property(PropertyNames.Radius, 2, 0, 200) });
        }

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            radius = newToken.GetProperty<Int32Property>(PropertyNames.Radius).Value;
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            double sigma = Math.Max(radius, 1) / 2.0;
            double[] weights = new double[2 * radius + 1];
            for (int k = -radius; k <= radius; ++k)
            {
                weights[k + radius] = Math.Exp(-k * k / (2 * sigma * sigma));
            }
            double total = weights.Sum();
            for (int k = 0; k < weights.Length; ++k)
            {
                weights[k] /= total;
            }
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                Blur(SrcArgs.Surface, DstArgs.Surface, rois[i], weights);
            }
        }

        private void Blur(Surface src, Surface dst, Rectangle rect, double[] weights)
        {
            int top = Math.Max(rect.Top - radius, 0);
            int bottom = Math.Min(rect.Bottom + radius, src.Height);

            // Horizontal pass, into a buffer, over every row that the vertical pass reads.
            double[,,] rows = new double[rect.Width, bottom - top, 4];
            for (int y = top; y < bottom; ++y)
            {
                for (int x = rect.Left; x < rect.Right; ++x)
                {
                    for (int k = -radius; k <= radius; ++k)
                    {
                        ColorBgra c = src[Math.Min(Math.Max(x + k, 0), src.Width - 1), y];
                        double w = weights[k + radius];
                        rows[x - rect.Left, y - top, 0] += c.B * w;
                        rows[x - rect.Left, y - top, 1] += c.G * w;
                        rows[x - rect.Left, y - top, 2] += c.R * w;
                        rows[x - rect.Left, y - top, 3] += c.A * w;
                    }
                }
            }

            for (int y = rect.Top; y < rect.Bottom; ++y)
            {
                for (int x = rect.Left; x < rect.Right; ++x)
                {
                    double[] sum = new double[4];
                    for (int k = -radius; k <= radius; ++k)
                    {
                        int row = Math.Min(Math.Max(y + k, 0), src.Height - 1) - top;
                        for (int ch = 0; ch < 4; ++ch)
                        {
                            sum[ch] += rows[x - rect.Left, row, ch] * weights[k + radius];
                        }
                    }
                    dst[x, y] = new ColorBgra
                    {
                        B = (byte)Math.Round(sum[0]),
                        G = (byte)Math.Round(sum[1]),
                        R = (byte)Math.Round(sum[2]),
                        A = (byte)Math.Round(sum[3])
                    };
                }
            }
        }
    }
}
