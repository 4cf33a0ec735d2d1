/*
 * Target runtime as a byte, where the names after CoreClr alias one of the first four values.
 */
namespace CodeTrack.Domain
{
	public enum FrameworkVersions : byte {Undefined=0, DotNet2=1, Dotnet4AndUp=2, CoreClr=3, _35 = DotNet2, _40 = Dotnet4AndUp, NetFramework_4_0 = Dotnet4AndUp, CoreClr_2_0_Default = CoreClr, dotnetCore10_32_64 = CoreClr}
}
