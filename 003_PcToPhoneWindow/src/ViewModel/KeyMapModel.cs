/*
 * ApplyMapKey passes the request straight to AppManager's KeyMapControl; this model holds no state
 * of its own.
 */
using PcToPhoneWindow.Common;
using System.Windows;

namespace PcToPhoneWindow.ViewModel
{
    public class KeyMapModel : ViewModelBase
    {
        public KeyMapModel()
        {

        }

        internal void ApplyMapKey()
        {
            AppManager.Instance.KeyMapControl.ApplyMap();
        }
    }
}
