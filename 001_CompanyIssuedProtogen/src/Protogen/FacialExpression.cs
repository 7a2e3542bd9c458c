/*
 * Expression states for the custom face, with None as zero.
 */
namespace CompanyIssuedProtogen.Protogen;

public enum FacialExpression
{
    None,
    Default,
    Dance,
    Point,
    Paranoid,
    Crash
}
