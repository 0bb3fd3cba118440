using FireRender.Types.Data;

namespace FireRender.LANLETRA.RenderEngine.Images
{
	/// <summary>
	/// The sky part of the background: the environment image built from the sky settings.
	/// </summary>
	public partial class RprBackground
	{
		/// <summary>
		/// Feeds the sky settings to the sky helper and returns its PreviewWidth x PreviewHeight RGB
		/// image, or null when it can't build one.
		/// </summary>
		float[] GenerateSkyImage(BackgroundData bk)
		{
			RprHelper.setSkyData(bk.Sky);

			var rgb = new float[PreviewWidth * PreviewHeight * 3];
			return RprHelper.generateSkyImage(PreviewWidth, PreviewHeight, rgb) ? rgb : null;
		}
	}
}
