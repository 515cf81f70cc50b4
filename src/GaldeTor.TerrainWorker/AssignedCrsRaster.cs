/*
 * Confirms that the drawing's assigned CRS can be used for export before any raster is written. It
 * resolves and natively verifies the CRS, then round-trips its WKT through a temporary GeoTIFF.
 * Finally, it projects every WGS84 geolocation sample into it and compares against the CAD
 * coordinates within TerrainWarper.CrsToleranceMetres. An ApplicationException raised along the
 * way is logged to stderr and replaced by a WorkerException with UnsupportedSource.
 */
using System;
namespace GaldeTor.TerrainWorker {
    internal static class AssignedCrsRaster {
        public static CrsDecision Validate(TerrainWarpRequest request, GeolocationScan scan) {
            try { return ValidateCore(request, scan); } catch (ApplicationException exception) {
                Console.Error.WriteLine("Assigned export CRS operation failed: " + exception);
                throw new WorkerException(WorkerExitCodes.UnsupportedSource, "Assigned CRS transformation or serialization is unavailable; use original WGS84 export.");
            }
        }
        private static CrsDecision ValidateCore(TerrainWarpRequest request, GeolocationScan scan) {
            using (var assignedCrs = PortableDrawingCrs.Resolve(request.DrawingWkt, request.DrawingCoordinateSystem)) {
                double residual = PortableDrawingCrs.VerifyNative(assignedCrs, request.NativeCrsSamples); string definition = PortableDrawingCrs.Export(assignedCrs);
                VerifySerialization(request, assignedCrs, definition);
                using (var wgs = CrsUtil.CreateWgs84()) using (var transform = CrsUtil.CreateStrictTransform(wgs, assignedCrs)) {
                    foreach (GeolocSample sample in scan.Samples) { double[] point = { sample.Longitude, sample.Latitude, 0.0 }; transform.TransformPoint(point);
                        // The error is converted to metres. Projected CRSs scale the planar
                        // distance by the linear unit, so 10 ft off gives 3.048 m. Geographic CRSs
                        // shrink the longitude difference by cos(latitude) and multiply degrees by
                        // about 111320 m per degree.
                        double error = assignedCrs.IsProjected() == 1 ? Math.Sqrt(Math.Pow(point[0] - sample.CadX, 2) + Math.Pow(point[1] - sample.CadY, 2)) * assignedCrs.GetLinearUnits() : Math.Sqrt(Math.Pow((point[0] - sample.CadX) * Math.Cos(point[1] * Math.PI / 180.0), 2) + Math.Pow(point[1] - sample.CadY, 2)) * 111320.0;
                        if (!double.IsFinite(error) || error > TerrainWarper.CrsToleranceMetres) throw new WorkerException(WorkerExitCodes.UnsupportedSource, "Native export pixel mapping does not match the portable assigned CRS.");
                        // The reported residual is the largest of the native verification result
                        // and every sample error.
                        residual = Math.Max(residual, error);
                    }
                    return new CrsDecision(true, definition, null, residual);
                }
            }
        }
        private static void VerifySerialization(TerrainWarpRequest request, OSGeo.OSR.SpatialReference crs, string wkt) {
            // The probe file goes in the output folder under a unique name. The finally block
            // deletes it and any .aux.xml sidecar GDAL writes.
            string check = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(request.OutputPath), Guid.NewGuid().ToString("N") + ".crs-check.tif");
            try {
                // The dataset is disposed before reopening, so the projection is flushed to disk
                // first.
                using (var driver = OSGeo.GDAL.Gdal.GetDriverByName("GTiff")) using (var dataset = driver.Create(check, 1, 1, 1, OSGeo.GDAL.DataType.GDT_Float32, new string[] { "GEOTIFF_VERSION=1.1" })) dataset.SetProjection(wkt);
                // Compares the CRS read back with the assigned one by equivalence, ignoring axis
                // mapping. A missing or different CRS rejects export.
                using (var opened = OSGeo.GDAL.Gdal.Open(check, OSGeo.GDAL.Access.GA_ReadOnly)) using (var roundTrip = opened.GetSpatialRef()) if (roundTrip == null || roundTrip.IsSame(crs, new string[] { "CRITERION=EQUIVALENT", "IGNORE_DATA_AXIS_TO_SRS_AXIS_MAPPING=YES" }) != 1) throw new WorkerException(WorkerExitCodes.UnsupportedSource, "GeoTIFF cannot preserve the assigned CRS; use original WGS84 export.");
            } finally { System.IO.File.Delete(check); System.IO.File.Delete(check + ".aux.xml"); }
        }
    }
}
