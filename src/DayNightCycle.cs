/*
 * Holds one option, EveryMinute, which is also its default value.
 */
namespace IxvoVo.Aquarium
{
    public enum DayNightCycle
    {
        EveryMinute
    }
}
