/*
 * Holds one value of any type, fixed once the constructor sets it.
 */
namespace IxbeNor
{
    internal sealed class GarneNexValue<T>
    {
        public T Value { get; }

        public GarneNexValue(T value) {
            Value = value;
        }
    }
}
