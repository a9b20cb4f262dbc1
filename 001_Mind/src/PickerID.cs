/*
 * Picker entry that pairs a nullable integer id with display text.
 */
namespace Mind
{
    class PickerID
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public PickerID(int? Id, string Name)
        {
            this.Id = Id;
            this.Name = Name;
        }
    }
}
