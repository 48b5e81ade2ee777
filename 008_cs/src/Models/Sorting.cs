namespace VallaRel.Models
{
    /// <summary>
    /// Key of DocumentModel.ContainerModel.Sorting.
    /// </summary>
    public enum SortType
    {
        Default = 0,
        /// <summary>
        /// User is 1, following Default = 0 implicitly.
        /// </summary>
        User
    }

    /// <summary>
    /// One sort criterion of a container.
    /// </summary>
    public class Sorting
    {
        public string Field { get; set; }

        /// <summary>
        /// False sorts the field descending.
        /// </summary>
        public bool Ascending { get; set; }
    }
}
