namespace PDFjet.NET
{
    /**
     * Page dimensions of the Executive paper size.
     */
    public class Executive
    {
	public Executive()
	{
	    
	}
	
	/// <summary>
	/// Values are width then height; LANDSCAPE swaps the two.
	/// </summary>
	public static double[] PORTRAIT = {522F, 756F};
        public static double[] LANDSCAPE = {756F, 522F};


    }
}
