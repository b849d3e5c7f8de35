/*
 * Holds a title that is set once at construction and can't change later.
 */
namespace Module.Config.Model
{
    public class DataItem
    {
        public string Title { get; private set; }

        public DataItem(string title)
        {
            Title = title;
        }
    }
}
