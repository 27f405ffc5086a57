// Stand-in for Unity's UI (namespace UnityEngine.UI): texts, images and the selectables of gamepad navigation.
namespace UnityEngine.UI
{
public class Text:MonoBehaviour
{
    private string m_Text;
    private Font m_Font;
    public string text{get{return m_Text;}set{m_Text=value;Rebuild();}}
    public Font font{get{return m_Font;}set{m_Font=value;Rebuild();}}
    protected void OnEnable(){Rebuild();}
    // As layout does, the text's characters are asked of its font whenever it is enabled or changed.
    private void Rebuild(){if(m_Font!=null&&m_Text!=null)m_Font.RequestCharactersInTexture(m_Text,m_Font.fontSize,FontStyle.Normal);}
}
public class Image:MonoBehaviour{public Sprite sprite;}
public struct Navigation{public Selectable selectOnUp;public Selectable selectOnDown;}
public class Selectable:MonoBehaviour{public Navigation navigation{get;set;}}
public class Toggle:Selectable{}
}
