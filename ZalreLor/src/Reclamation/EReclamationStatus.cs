/*
 * Reclamation states; Draining is the zero value and the default.
 */
namespace ZalreLor.Reclamation;

public enum EReclamationStatus
{
    Draining,
    Drained,
    Failed,
    Formatting,
}
