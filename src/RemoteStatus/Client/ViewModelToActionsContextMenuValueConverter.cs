/*
 * Converts a view model into its context menu using a constructor registered for the value's exact
 * runtime type. MakeConstructor wraps a typed factory as an untyped constructor that returns null
 * when the object is not a T. The converter indexes all supplied constructors by their Type and
 * returns null when none matches, so no menu is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using Obvilin.ClientCommon;

namespace Obvilin.RemoteStatus.Client
{
	public class ViewModelToActionsContextMenuValueConverter : IValueConverter
	{
		internal static IViewModelContextMenuConstructor MakeConstructor<T>(Func<T, ContextMenu> constructor)
		{
			// The type check guards the cast if this constructor is called directly with an object
			// of another type.
			return new ViewModelContextMenuConstructor(typeof(T), o =>
			{
				if (o is T)
					return constructor((T)o);
				return null;
			});
		}

		class ViewModelContextMenuConstructor : IViewModelContextMenuConstructor
		{
			private readonly Type _type;
			private readonly Func<object, ContextMenu> _func;

			public ViewModelContextMenuConstructor(Type type, Func<object, ContextMenu> func)
			{
				_type = type;
				_func = func;
			}

			public Type Type
			{
				get
				{
					return _type;
				}
			}

			public ContextMenu ConstructContextMenu(object o)
			{
				return _func(o);
			}
		}

		private IDictionary<Type, IViewModelContextMenuConstructor> _contextMenuConstructors = new Dictionary<Type, IViewModelContextMenuConstructor>();

		public ViewModelToActionsContextMenuValueConverter(params IViewModelContextMenuConstructor[] contextMenuConstructors)
		{
			// ToDictionary throws if two constructors report the same Type, so each type may be
			// registered only once.
			_contextMenuConstructors = contextMenuConstructors.ToDictionary(k => k.Type);
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Lookup is by exact type, so a subclass of a registered type does not match; a null
			// value matches nothing.
			var type = value?.GetType();
			var lookup = _contextMenuConstructors.GetOrDefault(type);

			return lookup != null ? lookup.ConstructContextMenu(value) : null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null; // Not required
		}
	}
}
