// Stand-in for UnityEngine (engine immediate-mode GUI): GUILayout as a settings drawer calls it; nothing is drawn and,
// with no immediate-mode input here, no control is ever clicked or changed.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options) => false;

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => selected;

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }
}
