namespace Norroria.Gh
{
/// <summary>The cutter kinds [Kerf Tool] offers; its Type input is cast to this (0=EM; 1=Tapered ball; 2=V-groove).</summary>
public enum KerfCutterKind { EndMill = 0, TaperedBall = 1, VGroove = 2 }
}
