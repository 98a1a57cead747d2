using System.Drawing;
using System.Windows.Forms;

namespace ValvaVio.Instrumentation.UI
{
    /// <summary>
    /// The list of application pools. A grey (disabled) row's checkbox does not change, nor does
    /// one whose ItemCheck handler set NewValue back to CurrentValue.
    /// </summary>
    public class ApplicationPoolsListView : ListView
    {
        private bool _restoring;

        protected override void OnItemCheck(ItemCheckEventArgs ice)
        {
            if (_restoring)
            {
                return;
            }

            if (Items[ice.Index].ForeColor == Color.Gray)
            {
                ice.NewValue = ice.CurrentValue;
            }
            else
            {
                base.OnItemCheck(ice);
            }

            if (ice.NewValue == ice.CurrentValue && IsHandleCreated)
            {
                // Mono applies the new state whatever NewValue says; the old one is put back
                // once it has, without raising ItemCheck again.
                ListViewItem item = Items[ice.Index];
                bool wasChecked = ice.CurrentValue == CheckState.Checked;
                BeginInvoke((MethodInvoker)delegate
                {
                    _restoring = true;
                    item.Checked = wasChecked;
                    _restoring = false;
                });
            }
        }
    }
}
