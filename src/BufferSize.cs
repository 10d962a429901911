/*
 * Pairs a buffer name with its size; the constructor only stores both values.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class BufferSize
    {
        public string Name;
        public int Value;

        public BufferSize(
            string name,
            int value)
        {
            this.Name = name;
            this.Value = value;
        }
    }
}
