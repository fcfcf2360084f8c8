/*
 * A slot with a settable number, an empty flag and a label.
 */
namespace ZalreLor.Library;

public interface ISlot
{
    int Id { get; set; }

    bool IsEmpty { get; set; }

    string Label { get; set; }
}
