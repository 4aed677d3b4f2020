namespace PDFjet.NET
{
    /**
     * Page dimensions of the Letter paper size.
     */
    public class Letter
    {
	/// <summary>
	/// Values are width then height.
	/// </summary>
	public static double[] PORTRAIT = {612F, 792F};
    }
}
