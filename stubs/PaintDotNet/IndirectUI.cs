// A plain stand-in for the image editor's API (namespace PaintDotNet.IndirectUI), which is not
// here. It holds only the members that the plug-in and the host example call; the host reads the
// labels back from it to build its dialog.
using System.Collections.Generic;
using System.Linq;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.IndirectUI
{
    public enum ControlInfoPropertyNames
    {
        DisplayName,
        Description,
        WindowTitle,
        WindowHelpContentType,
        WindowHelpContent
    }

    public enum WindowHelpContentType
    {
        PlainText
    }

    /// <summary>
    /// The dialog: one control a property, in the property collection's order.
    /// </summary>
    public class ControlInfo
    {
        public ControlInfo(PropertyCollection props)
        {
            Controls = props.Select(p => new PropertyControlInfo(p)).ToList();
        }

        public List<PropertyControlInfo> Controls { get; private set; }

        public PropertyControlInfo FindControlForPropertyName(object propertyName)
        {
            return Controls.Single(c => c.Property.Name == propertyName.ToString());
        }

        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object value)
        {
            FindControlForPropertyName(propertyName).ControlProperties[controlPropertyName].Value = value;
        }
    }

    public class PropertyControlInfo
    {
        public PropertyControlInfo(Property property)
        {
            Property = property;
            ControlProperties = new PropertyCollection(new[]
            {
                new Property(ControlInfoPropertyNames.DisplayName, property.Name),
                new Property(ControlInfoPropertyNames.Description, string.Empty)
            });
            ValueDisplayNames = new Dictionary<object, string>();
        }

        public Property Property { get; private set; }
        public PropertyCollection ControlProperties { get; private set; }
        public Dictionary<object, string> ValueDisplayNames { get; private set; }

        public void SetValueDisplayName(object value, string displayName)
        {
            ValueDisplayNames[value] = displayName;
        }
    }
}
