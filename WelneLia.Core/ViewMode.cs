/*
 * The two camera views; Overview is the zero value and the default.
 */
namespace WelneLia.Core;

public enum ViewMode
{
    Overview,
    Cinematic,
}
