namespace Microsoft.Office.Core
{
    /// <summary>
    /// Only what the engine passes to Shapes.AddShape, whose Type parameter is this value cast to
    /// int. Values are Office's documented ones.
    /// </summary>
    public enum MsoAutoShapeType
    {
        msoShapeRectangle = 1
    }
}
