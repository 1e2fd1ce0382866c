namespace Zalmevan.ProductCore.Essentials.Explorer
{
    /// <summary>
    /// Chart kinds; zero is not defined.
    /// </summary>
    public enum SubCategory
    {
        Line = 1,

        Bar = 2,

        Radar = 3,

        Donut = 4,

        Pie = 5,

        HalfDonut = 6
    }
}
