// Stand-in for the Input System package's UI input module (not the package itself): a plain
// component; pointer hover is sent by the EventSystem stand-in.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule { }
}
