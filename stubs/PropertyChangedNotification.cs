// Stand-in for the outside library LanlaZa.PropertyChangedNotification: change notification
// arguments that carry a typed field.
using System.ComponentModel;

namespace LanlaZa.PropertyChangedNotification
{
    public class PropertyChangedEventArgsGeneric<T> : PropertyChangedEventArgs
    {
        public PropertyChangedEventArgsGeneric(T field) : base(field.ToString())
        {
            Field = field;
        }

        public T Field { get; }
    }
}
