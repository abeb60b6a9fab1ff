// Stand-in for TextMeshPro's TextMeshProUGUI: the UI text component (a TMP_Text on a canvas).
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
