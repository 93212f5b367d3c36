namespace Flow.Core;

/// <summary>How the curve view draws the balance curves: the forecast, one path walked forward, or the curves layered.</summary>
public enum CurveMode
{
    Prediction,
    Walk,
    Layer
}
