/*
 * Names the two values a model origin can take.
 */
namespace TORBETEC.Core.Models;

public enum ModelOrigin
{
    Trained,
    Imported,
}
