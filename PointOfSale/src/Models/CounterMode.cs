/*
 * Three counter modes from 1 to 3, so a default zero matches none.
 */
namespace PointOfSale.Models;

public enum CounterMode
{
    Off = 1,
    SingleCounter,
    MultipleCounters
}
