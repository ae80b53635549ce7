/*
 * A plain container whose Children collection, filled from the constructor arguments in order,
 * gives the tree a top level.
 */
using System;
using System.Collections.ObjectModel;

namespace Obvilin.RemoteStatus.Client {
	public class RootItem {
		public RootItem(params object[] containedObjects) {
			this.Children = new ObservableCollection<object>(containedObjects);
		}

		public ObservableCollection<Object> Children { get; set; }
	}
}
