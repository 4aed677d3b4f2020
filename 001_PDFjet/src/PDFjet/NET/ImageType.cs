namespace PDFjet.NET
{
    /**
     * The image formats that Image can decode.
     */
    public enum ImageType
    {
        PNG
    }
}
