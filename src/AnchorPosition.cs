//where a GUI rect sits against the screen point it is anchored to
public enum AnchorPosition
{
	Above,
	Below,
	Center
}
