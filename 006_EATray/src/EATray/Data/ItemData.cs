namespace EATray.Data
{
    /// <summary>
    /// One labelled line of a toast's details.
    /// </summary>
    public class ItemData
    {
        public string Label { get; set; }

        public string Text { get; set; }
    }
}
