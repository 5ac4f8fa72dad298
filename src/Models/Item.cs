namespace BrariNia.Models
{
    /// <summary>
    /// A keyed message: the key names what it is about, the value is the text shown.
    /// </summary>
    public class Item
    {
        public Item(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        public string key { get; set; }
        public string value { get; set; }
    }
}
