/*
 * Classifies a disc as DVD or Blu-ray; Unknown, listed first, is the default value.
 */
namespace AutoRipper.Services;

public enum DiscType
{
    Unknown,
    DVD,
    BluRay
}
