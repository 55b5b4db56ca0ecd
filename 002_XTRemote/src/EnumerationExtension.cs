/*
 * Markup extension that turns an enum type into an array of value/description pairs for XAML
 * binding, using each member's DescriptionAttribute text or, without one, its name.
 */
using System;
using System.Linq;
using System.Windows.Markup;

namespace XTRemote;

public sealed class EnumerationExtension : MarkupExtension {
	private Type _enumType = null!;

	public EnumerationExtension(Type enumType) {
		if (enumType == null)
			throw new ArgumentNullException(nameof(enumType));

		EnumType = enumType;
	}

	public Type EnumType {
		get => _enumType;
		private set {
			if (_enumType == value)
				return;

			// A nullable enum type is stored as its underlying enum type.
			Type enumType = Nullable.GetUnderlyingType(value) ?? value;

			// Reached with the unwrapped type, so a nullable enum passes but any non-enum type
			// fails when the extension is constructed.
			if (!enumType.IsEnum)
				throw new ArgumentException("Type must be an Enum.");

			_enumType = enumType;
		}
	}

	public override object ProvideValue(IServiceProvider serviceProvider) {
		// Members come back in the order Enum.GetValues returns them.
		return Enum.GetValues(EnumType)
				.OfType<object>()
				.Select(n => new EnumerationMember { Value = n, Description = GetDescription(n) })
				.ToArray();
	}

	private string GetDescription(object enumValue) {
		// Every value from Enum.GetValues is a defined member, so its name finds the matching
		// field.
		if (EnumType.GetField(enumValue.ToString()!)!.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).FirstOrDefault() is System.ComponentModel.DescriptionAttribute descriptionAttribute)
			return descriptionAttribute.Description;

		return enumValue.ToString()!;
	}

	public sealed class EnumerationMember {
		public string? Description { get; set; }
		public object? Value { get; set; }
	}
}
