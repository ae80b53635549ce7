/*
 * Lets an Actipro tree list box show a nested hierarchy: RootItem and
 * LinkedObvilinAccountViewModel items expand into their Children collections, and every other item
 * is a leaf.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Grids;


namespace Obvilin.RemoteStatus.Client {
	public class AccountAndServerTreeListBoxItemAdapter : TreeListBoxItemAdapter {

		public override bool CanHaveChildren(TreeListBox ownerControl, object item) {
			return item is LinkedObvilinAccountViewModel || item is RootItem;
		}

		public override IEnumerable GetChildren(TreeListBox ownerControl, object item) {
			LinkedObvilinAccountViewModel accountViewModel;
			if ((accountViewModel = item as LinkedObvilinAccountViewModel) != null) {
				return accountViewModel.Children;
			}
			RootItem rootItem;
			if ((rootItem = item as RootItem) != null) {
				return rootItem.Children;
			}
			// Any other item type gets null, matching CanHaveChildren returning false for it.
			return null;
		}
	}
}
