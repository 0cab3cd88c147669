// Stand-in for Unity's Animator as plain state: bool parameters and triggers, set until reset.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private HashSet<string> _triggers = new HashSet<string>();

        /// <summary>
        /// Unknown parameter names pass silently here; Unity warns about them.
        /// </summary>
        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) => _triggers.Add(name);
        public void ResetTrigger(string name) => _triggers.Remove(name);

        internal override void ResetCopy()
        {
            base.ResetCopy();
            _bools = new Dictionary<string, bool>(_bools);
            _triggers = new HashSet<string>(_triggers);
        }
    }
}
