/*
 * Site frame record: an anchor point with north, east, up vectors.
 */
using Rhino.Geometry;

namespace ZenmeNo;

internal sealed record ZenmeNoSiteFrame(Point3d Anchor, Vector3d North, Vector3d East, Vector3d Up);
