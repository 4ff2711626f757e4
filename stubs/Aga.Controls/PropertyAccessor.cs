// Stand-in for part of the Aga.Controls tree-grid library: reads and writes the property of a
// node object that a node control is bound to by name.
namespace Aga.Controls
{
    public static class PropertyAccessor
    {
        public static object Get(object obj, string name)
        {
            var property = obj?.GetType().GetProperty(name);
            return property?.GetValue(obj, null);
        }

        public static void Set(object obj, string name, object value)
        {
            var property = obj?.GetType().GetProperty(name);
            property?.SetValue(obj, value, null);
        }
    }
}
