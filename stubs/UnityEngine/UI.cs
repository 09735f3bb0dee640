// Plain stand-in for Unity's UI components that the scripts read and write. A change to a Text is
// shown on the console (the screen of this stand-in).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        string value = "";
        public Color color = Color.white;

        public string text
        {
            get => value;
            set
            {
                string before = this.value;
                this.value = value;
                if (before != value) Player.TextChanged(this, before, value);
            }
        }
    }

    public class InputField : MonoBehaviour
    {
        public string text = "";
    }

    public class Toggle : MonoBehaviour
    {
        public bool isOn;
    }

    public class Dropdown : MonoBehaviour
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public int value;
        public List<OptionData> options = new List<OptionData>();
    }
}
