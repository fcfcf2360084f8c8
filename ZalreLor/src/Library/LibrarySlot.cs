/*
 * Mutable library storage slot exposing id, label, emptiness and a special-tape flag through
 * ISlot.
 */
namespace ZalreLor.Library
{
    public class LibrarySlot : ISlot
    {
        public int Id { get; set; }
        public string Label { get; set; } = string.Empty;
        public bool IsEmpty { get; set; }

        public bool IsSpecialTape { get; set; }
    }
}
