namespace DefinitionLibrary.UI
{
    /// <summary>
    /// One entry of a location drop-down. Url is the location id without surrounding slashes, in
    /// lower case, so it can be compared with other lower-cased ids.
    /// </summary>
    public class LocationDropDownItem
    {
        public string Url { get; }
        public string DisplayValue { get; }
        public string Platform { get; }
        public string Owner { get; }

        public LocationDropDownItem(string id, string label = null, string locationType = null, string owner = null)
        {
            Url = id?.Trim('/').ToLower();
            DisplayValue = label ?? id;
            Platform = locationType;
            Owner = owner;
        }
    }
}
