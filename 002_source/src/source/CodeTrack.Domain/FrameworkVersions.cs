namespace CodeTrack.Domain
{
	public enum FrameworkVersions : byte {Undefined=0, DotNet2=1, Dotnet4AndUp=2, CoreClr=3}
}
