namespace Trail.Engine.Text;

/// <summary>How a callout folds: not at all, open (+) or collapsed (-).</summary>
public enum CalloutFold
{
    None,
    Open,
    Collapsed,
}
