using System.Windows.Forms;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Runtime.Instances.KeyEvent;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
    /// <summary>
    /// One KeyEvent trigger: fires when its key or key combination goes down, or, when it watches a
    /// character, when a key gives that character. The chain hands it every key.
    /// </summary>
    public class KeyEventInstance : TriggerInstance
    {
        private Keys _Key;
        private char _Character;

        public KeyEventInstance()
        {
            Initialized += KeyEventInstance_Initialized;
        }

        private void KeyEventInstance_Initialized(object sender, InstanceInitializedEventArgs args)
        {
            KeyEventBinder binder = (KeyEventBinder)args.Binder;
            _Key = binder.Key;
            _Character = binder.Character;
        }

        public void HandleKeyDown(KeyEventArgs args)
        {
            if (_Character == '\0' && args.KeyData == _Key) Fire(args.KeyData.ToString());
        }

        public void HandleKeyPress(KeyPressEventArgs args)
        {
            if (_Character != '\0' && args.KeyChar == _Character) Fire(args.KeyChar.ToString());
        }

        private void Fire(string key)
        {
            FiringParameters fp = new FiringParameters();
            fp.Add("Key", key);
            fp.Add("KeyEventType", KeyEventType.KeyDown);
            FireTrigger(fp);
        }

        public override void Dispose()
        {
            base.Dispose();
            Initialized -= KeyEventInstance_Initialized;
        }
    }
}
