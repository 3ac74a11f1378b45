/*
 * Enumerations whose numeric values are stored as plain ints on the native saber state.
 */
namespace VSaber
{
	public enum SaberMode
	{
		Nothing = 0,
		SaberCut = 1,
		SaberPut = 2,
		EtchCut = 3,
		Solder = 4,
		Paint = 5,
		StoppedLine = 6
	};

	public enum SaberColorMode
	{
		CurrentColor = 0,
		Colorless = 1,
		Wooden = 2
	};
}
