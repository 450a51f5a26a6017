/*
 * Reward entry: Id, Title and LastModified sit apart from the Optional group, and all fields are
 * plain settable properties.
 */
namespace NordaDex.Model
{
    public class RewardInfo
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string LastModified { get; set; }

        #region Optional
        public string Description { get; set; }
        public string Image { get; set; }
        public string Priority { get; set; }

        public bool IsNew { get; set; }
        #endregion
    }
}
