/*
 * Keeps one UI element per key, building it on first request through an overridable factory and
 * returning the same instance on later requests.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Obvilin.RemoteStatus.Client
{
	public class ControlsPool<T> : IControlsPool<T> where T : UIElement
	{
		private readonly IDictionary<object, T> _controls = new Dictionary<object, T>();

		public void Add(object key, T control)
		{
			if (key == null) throw new ArgumentNullException("key");

			// A duplicate key is ignored, so the first control registered for a key is kept.
			if (_controls.ContainsKey(key))
			{
				return;
			}

			_controls.Add(key, control);
		}

		public T Get(object key)
		{
			if (key == null) throw new ArgumentNullException("key");

			T control;
			if (!_controls.TryGetValue(key, out control))
			{
				control = CreateInstance(key);
				_controls.Add(key, control);
			}

			return control;
		}

		/// <summary>
		/// The default needs T to have a public parameterless constructor; subclasses can override
		/// this to build controls based on the key.
		/// </summary>
		protected virtual T CreateInstance(object key)
		{
			return Activator.CreateInstance<T>();
		}
	}
}
