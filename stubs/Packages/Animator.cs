// Stand-in for Unity's Animator (not Unity itself): no animation; it keeps the parameters the
// scripts set and writes each one to UnityHost.LogWriter.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly HashSet<string> triggers = new HashSet<string>();
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetTrigger(string name)
        {
            triggers.Add(name);
            UnityHost.LogWriter?.WriteLine($"Animator {gameObject.name}: trigger {name}");
        }

        /// <summary>Stand-in only: whether the trigger is set (no state machine consumes it here).</summary>
        public bool GetTrigger(string name) => triggers.Contains(name);

        public void SetBool(string name, bool value)
        {
            bools[name] = value;
            UnityHost.LogWriter?.WriteLine($"Animator {gameObject.name}: bool {name} = {value}");
        }

        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
    }
}
