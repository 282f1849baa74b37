namespace SolriTor.Models
{
    /// <summary>
    /// A time of day, as the hour (0-23) and minute (0-59) of a schedule interval's start or end.
    /// </summary>
    public class SpecificTime
    {
        public int Hour { get; set; }
        public int Minute { get; set; }

        public SpecificTime(int hour, int minute)
        {
            Hour = hour;
            Minute = minute;
        }
    }
}
