/*
 * Supplies an enum type's values to XAML as a markup extension: the EnumType setter accepts only
 * an enum or a nullable enum, and ProvideValue returns that enum's values, with one extra leading
 * slot when the type is nullable.
 */
using System.Windows.Markup;


namespace Guardian.Helpers
{
    public class EnumBindingSourceHelper : MarkupExtension
    {
        private Type _enumType;

        public Type EnumType
        {
            get => _enumType;
            set
            {
                if (value != _enumType)
                {
                    if (null != value)
                    {
                        var type = Nullable.GetUnderlyingType(value) ?? value;

                        if (!type.IsEnum)
                            throw new ArgumentException("Type must be for an Enum.");
                    }

                    _enumType = value;
                }
            }
        }


        public EnumBindingSourceHelper(){}

        public EnumBindingSourceHelper(Type enumType)
        {
            EnumType = enumType;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (null == _enumType)
                throw new InvalidOperationException("The EnumType must be specified.");

            var actualEnumType = Nullable.GetUnderlyingType(_enumType) ?? _enumType;
            var enumValues = Enum.GetValues(actualEnumType);

            if (actualEnumType == _enumType)
                return enumValues;

            // With three members, a nullable type gives four slots: the values are copied in from
            // index 1, so slot 0 keeps the enum's default zero value.
            var tempArray = Array.CreateInstance(actualEnumType, enumValues.Length + 1);
            enumValues.CopyTo(tempArray, 1);

            return tempArray;
        }
    }
}
