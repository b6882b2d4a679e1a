// Stand-in for Unity's UI and TextMeshPro (not their code): the text, image and input components the scripts use.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Text : EventSystems.UIBehaviour
    {
        public string text = "";
        public Color color = Color.black;
    }

    public class Image : EventSystems.UIBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.EventSystems.UIBehaviour
    {
        public string text = "";
    }

    public class TMP_InputField : UnityEngine.EventSystems.UIBehaviour
    {
        public string text = "";
    }
}
