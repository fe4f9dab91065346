/*
 * Lets XAML bind a list to an enum type as an array of Value and Description pairs. The
 * constructor rejects null. The EnumType setter unwraps a nullable type and accepts only enums.
 * ProvideValue then lists each value with its DescriptionAttribute text or, failing that, its
 * name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace QualeTec
{
    public class EnumerationExtension : MarkupExtension
    {
        public class EnumerationMember
        {
            public string Description { get; set; }
            public object Value { get; set; }
        }

        private Type _enumType;

        public EnumerationExtension(Type enumType)
        {
            if (enumType == null)
            {
                throw new ArgumentNullException("enumType");
            }
            this.EnumType = enumType;
        }

        public Type EnumType
        {
            get { return _enumType; }
            private set
            {
                // Compares against the raw type before unwrapping, so passing Color? after Color
                // still runs the check and stores Color again.
                if (_enumType == value)
                {
                    return;
                }
                // A nullable enum such as Color? is stored as its enum type, whose values are listed.
                var enumType = Nullable.GetUnderlyingType(value) ?? value;
                if (enumType.IsEnum == false)
                {
                    throw new ArgumentException("Type must be an Enum.");
                }
                _enumType = enumType;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Items follow the order returned by Enum.GetValues. A new array is built on each
            // ProvideValue call.
            return Enum.GetValues(EnumType).Cast<Object>()
              .Select(enumValue => new EnumerationMember
              {
                  Value = enumValue,
                  Description = this.GetDescription(enumValue)
              })
              .ToArray();
        }

        private string GetDescription(object enumValue)
        {
            // Finds the field named by the value: [Description("Dark red")] DarkRed yields "Dark
            // red", and a plain DarkRed yields "DarkRed".
            var descriptionAttribute = EnumType.GetField(enumValue.ToString())
              .GetCustomAttributes(typeof(DescriptionAttribute), false)
              .FirstOrDefault() as DescriptionAttribute;

            return descriptionAttribute != null
              ? descriptionAttribute.Description
              : enumValue.ToString();
        }
    }
}
