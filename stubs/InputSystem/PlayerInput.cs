// Stand-in for Unity's Input System package (not the package itself): PlayerInput, which enables one
// action map of its actions asset at a time (the default one when it is enabled). A player enabled while
// another enabled player uses the same asset takes its own copy of it, as the engine does.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        internal static readonly List<PlayerInput> EnabledPlayers = new List<PlayerInput>();
        [SerializeField] InputActionAsset m_Actions;
        [SerializeField] string m_DefaultActionMap = null;
        [SerializeField] Camera m_Camera;
        InputActionMap m_CurrentActionMap;

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                DeactivateInput();
                m_Actions = value;
                m_CurrentActionMap = null;
                if (isActiveAndEnabled) ActivateInput();
            }
        }

        public Camera camera { get => m_Camera; set => m_Camera = value; }
        public bool inputIsActive => m_CurrentActionMap != null && m_CurrentActionMap.enabled;

        public InputActionMap currentActionMap
        {
            get => m_CurrentActionMap;
            set
            {
                m_CurrentActionMap?.Disable();
                m_CurrentActionMap = value;
                m_CurrentActionMap?.Enable();
            }
        }

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            InputActionMap map = m_Actions?.FindActionMap(mapNameOrId);
            if (map == null) Debug.LogError($"Cannot find action map '{mapNameOrId}' in actions of '{name}'");
            else currentActionMap = map;
        }

        public void ActivateInput()
        {
            if (m_CurrentActionMap == null && m_Actions != null && !string.IsNullOrEmpty(m_DefaultActionMap))
                SwitchCurrentActionMap(m_DefaultActionMap);
            else m_CurrentActionMap?.Enable();
        }

        public void DeactivateInput() => m_CurrentActionMap?.Disable();

        void OnEnable()
        {
            if (m_Actions != null && EnabledPlayers.Exists(p => p.m_Actions == m_Actions)) m_Actions = m_Actions.Copy();
            EnabledPlayers.Add(this);
            ActivateInput();
        }

        void OnDisable()
        {
            EnabledPlayers.Remove(this);
            DeactivateInput();
        }
    }
}
