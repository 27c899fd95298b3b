/*
 * Links one resource of an object to its UI widgets: a slider, a fill image and TMP text shown in
 * a chosen format.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace TORLERIA
{
    [Serializable]
    public class TORLERIA_ResourceDisplayBinding
    {
        public string bindingName;
        /// <summary>
        /// These attributes load values that were saved under the fields' earlier names.
        /// </summary>
        [FormerlySerializedAs("targetValues")]
        public TORLERIA_ObjectResources targetResources;
        [FormerlySerializedAs("valueId")]
        [HideInInspector] public string resourceId;
        [FormerlySerializedAs("valueName")]
        [HideInInspector] public string resourceName;
        public Slider slider;
        public Image fillImage;
        public TMPro.TMP_Text text;
        public TORLERIA_ResourceTextFormat textFormat = TORLERIA_ResourceTextFormat.CurrentSlashMax;
        /// <summary>
        /// This callback is not serialized and takes two floats.
        /// </summary>
        [NonSerialized] public UnityAction<float, float> runtimeListener;
    }
}
