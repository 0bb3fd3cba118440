namespace FireRender.LANLETRA.RenderEngine.Images
{
	/// <summary>
	/// What ImageReader does to the pixels of an image it inverts.
	/// </summary>
	public enum TypeOfPixelOperation
	{
		PO_DEFAULT,
		PO_SWAP_BY_X,
		PO_INVERT_BY_Y,
		PO_SET_BRIGHTNESS,
	}
}
