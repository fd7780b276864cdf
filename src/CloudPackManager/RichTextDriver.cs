namespace CloudPackManager
{
    /// <summary>The text driver that EULAControl keeps for its licence text.</summary>
    public class RichTextDriver
    {
    }
}
