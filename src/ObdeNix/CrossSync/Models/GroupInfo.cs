namespace ObdeNix.CrossSync.Models
{
    /// <summary>
    /// A group of report tabs, kept in group.release.conf. Id is a Guid in text form.
    /// </summary>
    public class GroupInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public int Index { get; set; }
    }
}
