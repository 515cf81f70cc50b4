/*
 * Shared GDAL/PROJ helpers for the terrain worker. GdalRuntime.Initialize must run before the
 * others: it locates bundled data folders, pins the DLL search path, sets offline configuration,
 * and self-checks a known projection. CrsUtil builds WGS84 and parses user CRS definitions,
 * creating transforms that fail rather than approximate. It also judges WGS84 equivalence,
 * converts elevation unit names to metres and writes a LOCAL_CS WKT for drawing units. All spatial
 * references use traditional GIS axis order (longitude/easting first).
 */
using System;
using System.Globalization;
using System.Linq;
namespace GaldeTor.TerrainWorker {
    internal static class CrsUtil {
        public const string LocalCsName = "GaldeTor CAD drawing coordinates";
        /// <summary>
        /// EPSG:4326 is forced into lon/lat order to match the X/Y arrays passed to TransformPoint.
        /// </summary>
        public static OSGeo.OSR.SpatialReference CreateWgs84() { var spatialReference = new OSGeo.OSR.SpatialReference(""); spatialReference.ImportFromEPSG(4326); spatialReference.SetAxisMappingStrategy(OSGeo.OSR.AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER); return spatialReference; }
        public static string Wgs84Wkt() { using (var s = CreateWgs84()) { s.ExportToWkt(out var w, null); return w; } }
        public static OSGeo.OSR.SpatialReference ReadWorldCrs(string definition) {
            if (string.IsNullOrWhiteSpace(definition)) throw new WorkerException(WorkerExitCodes.UnsupportedSource, "The drawing has no portable assigned CRS definition.");
            var spatialReference = new OSGeo.OSR.SpatialReference("");
            try {
                spatialReference.SetFromUserInput(definition);
                // Vertical components of compound CRSs are dropped because only horizontal mapping
                // is used.
                if (spatialReference.IsCompound() == 1) spatialReference.StripVertical();
                if (spatialReference.IsProjected() != 1 && spatialReference.IsGeographic() != 1) throw new WorkerException(WorkerExitCodes.UnsupportedSource, "The assigned CRS is not a real-world projected or geographic CRS.");
                spatialReference.SetAxisMappingStrategy(OSGeo.OSR.AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
                // Both transforms are built and immediately disposed only to prove PROJ can
                // construct them strictly in both directions. With exceptions enabled, a failure
                // lands in the catch.
                using (var wgs = CreateWgs84()) using (var forward = CreateStrictTransform(wgs, spatialReference)) using (var inverse = CreateStrictTransform(spatialReference, wgs)) return spatialReference;
            } catch (Exception exception) {
                // The partially set-up reference is disposed, and the detailed cause is only
                // logged. Callers get a uniform UnsupportedSource error.
                spatialReference.Dispose();
                Console.Error.WriteLine("Assigned drawing CRS diagnostic: " + exception);
                throw new WorkerException(WorkerExitCodes.UnsupportedSource, "GDAL/PROJ cannot use the exact assigned drawing CRS for export.");
            }
        }
        /// <summary>
        /// Ballpark operations (which may skip datum shifts) are forbidden, and only the best
        /// operation is accepted. A missing grid or operation therefore fails instead of silently
        /// losing accuracy.
        /// </summary>
        public static OSGeo.OSR.CoordinateTransformation CreateStrictTransform(OSGeo.OSR.SpatialReference source, OSGeo.OSR.SpatialReference target) { using (var options = new OSGeo.OSR.CoordinateTransformationOptions()) { options.SetBallparkAllowed(false); options.SetOnlyBest(true); return new OSGeo.OSR.CoordinateTransformation(source, target, options); } }
        /// <summary>
        /// Matching ignores case and surrounding spaces, and an unknown name returns null. The US
        /// survey foot is 1200/3937 m, for example "US Survey Foot" → 0.3048006096012192. A null
        /// unit throws on Trim.
        /// </summary>
        public static double? ElevationUnitsToMetres(string unit) { switch (unit.Trim().ToLowerInvariant()) { case "m": case "metre": case "meter": case "metres": case "meters": return 1.0; case "ft": case "foot": case "feet": case "international foot": return 0.3048; case "us survey foot": case "us_survey_foot": return 0.3048006096012192; default: return null; } }
        /// <summary>
        /// First tries GDAL equivalence ignoring axis order. Failing that, it accepts a WGS84 datum
        /// name or a G-suffixed frame name together with the WGS84 ellipsoid (a = 6378137, 1/f =
        /// 298.257223563), degree units in radians and a zero prime meridian. A non-positive
        /// angular unit makes the meridian NaN, so the check fails.
        /// </summary>
        public static bool IsWgs84Geographic(OSGeo.OSR.SpatialReference srs, out string reason) { reason = ""; if (srs.IsGeographic() != 1 || srs.IsProjected() == 1) { reason = "horizontal CRS is not geographic"; return false; } using (var geog = srs.CloneGeogCS()) { geog.SetAxisMappingStrategy(OSGeo.OSR.AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER); using (var wgs = CreateWgs84()) { if (geog.IsSame(wgs, new string[]{"CRITERION=EQUIVALENT_EXCEPT_AXIS_ORDER_GEOGCRS","IGNORE_DATA_AXIS_TO_SRS_AXIS_MAPPING=YES"})==1) return true; double major=geog.GetSemiMajor(), inverse=geog.GetInvFlattening(), meridian=geog.GetAngularUnits()>0?GetPrimeMeridian(geog):double.NaN, angular=geog.GetAngularUnits(); string datum=Normalize(geog.GetAttrValue("DATUM",0)); bool wgsDatum=datum=="WGS84"||datum=="DWGS1984"||datum=="WGS1984"||datum=="WORLDGEODETICSYSTEM1984"||datum=="WORLDGEODETICSYSTEM1984ENSEMBLE"; bool wgsFrame=wgsDatum||datum.StartsWith("WGS84G",StringComparison.Ordinal)||datum.StartsWith("WORLDGEODETICSYSTEM1984G",StringComparison.Ordinal); bool ellipsoid=Math.Abs(major-6378137.0)<1e-6&&Math.Abs(inverse-298.257223563)<1e-7; bool radians=Math.Abs(angular-0.017453292519943295)<1e-12; bool meridianOk=Math.Abs(meridian)<1e-12; if(wgsFrame&&ellipsoid&&radians&&meridianOk) return true; reason=$"horizontal CRS is not equivalent to WGS 84 (datum '{geog.GetAttrValue("DATUM",0)}', a={major}, 1/f={inverse})"; return false; } } }
        /// <summary>
        /// Child 1 of PRIMEM is its longitude. A missing or unparsable value counts as 0.
        /// </summary>
        private static double GetPrimeMeridian(OSGeo.OSR.SpatialReference srs){ double value; return srs.GetAttrValue("PRIMEM",1) is {} raw && double.TryParse(raw,NumberStyles.Float,CultureInfo.InvariantCulture,out value)?value:0.0; }
        /// <summary>
        /// Keeps only letters and digits, in upper case, so "WGS_1984" and "WGS 1984" both become
        /// "WGS1984". Null becomes "".
        /// </summary>
        private static string Normalize(string value) => new string((value??"").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        /// <summary>
        /// Known factors get a unit name and anything else is called "drawing unit". The "R" format
        /// keeps the factor exact: 0.3048 → UNIT["foot",0.3048].
        /// </summary>
        public static string BuildLocalCsWkt(double metresPerUnit) { string unit=Math.Abs(metresPerUnit-1.0)<1e-12?"metre":Math.Abs(metresPerUnit-0.3048)<1e-12?"foot":Math.Abs(metresPerUnit-0.3048006096012192)<1e-12?"US survey foot":"drawing unit"; string factor=metresPerUnit.ToString("R",CultureInfo.InvariantCulture); return $"LOCAL_CS[\"{LocalCsName}\",LOCAL_DATUM[\"Autodesk drawing (native geolocation)\",0],UNIT[\"{unit}\",{factor}],AXIS[\"Easting\",EAST],AXIS[\"Northing\",NORTH]]"; }
    }
    internal static class GdalRuntime {
        private static bool _initialized;
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)] private static extern bool SetDllDirectory(string path);
        public static string GdalVersion { get; private set; } = ""; public static string ProjVersion { get; private set; } = ""; public static string GdalDataPath { get; private set; } = ""; public static string ProjDataPath { get; private set; } = "";
        /// <summary>
        /// Setup runs only until it first succeeds. Both data folders must be found, identified by
        /// marker files, or initialisation fails.
        /// </summary>
        public static void Initialize(string tempDirectory) { if (!_initialized) { string baseDir=AppContext.BaseDirectory; string gdalData=FindDirectory(baseDir,"gdal-data","gdalvrt.xsd") ?? throw new WorkerException(WorkerExitCodes.Failure,"Bundled GDAL data folder (gdal-data) not found under "+baseDir+"."); string projData=FindDirectory(baseDir,"proj-data","proj.db") ?? throw new WorkerException(WorkerExitCodes.Failure,"Bundled PROJ database (proj.db) not found under "+baseDir+".");
                // Environment variables are set before any GDAL call so the native libraries read
                // them. They disable network grids and external driver plugins. SetDllDirectory
                // makes Windows resolve native DLLs from the application folder.
                Environment.SetEnvironmentVariable("PROJ_NETWORK","OFF"); Environment.SetEnvironmentVariable("PROJ_ONLY_BEST_DEFAULT","YES"); Environment.SetEnvironmentVariable("PROJ_DATA",projData); Environment.SetEnvironmentVariable("PROJ_LIB",projData); Environment.SetEnvironmentVariable("GDAL_DATA",gdalData); Environment.SetEnvironmentVariable("GDAL_DRIVER_PATH","disable"); if(!SetDllDirectory(baseDir)) throw new WorkerException(WorkerExitCodes.Failure,"Could not initialize the isolated GIS runtime DLL search path.");
                // GDAL and OSR are switched to exceptions, so failures in later calls throw
                // managed exceptions instead of returning error codes.
                OSGeo.GDAL.Gdal.AllRegister(); OSGeo.GDAL.Gdal.SetConfigOption("GDAL_DATA",gdalData); OSGeo.GDAL.Gdal.SetConfigOption("PROJ_NETWORK","OFF"); OSGeo.GDAL.Gdal.SetConfigOption("GDAL_PAM_ENABLED","YES"); OSGeo.GDAL.Gdal.SetConfigOption("GDAL_HTTP_TIMEOUT","1"); OSGeo.GDAL.Gdal.SetConfigOption("GDAL_DISABLE_READDIR_ON_OPEN","TRUE"); OSGeo.GDAL.Gdal.SetConfigOption("GDAL_VRT_ENABLE_RAWRASTERBAND","YES"); OSGeo.GDAL.Gdal.SetConfigOption("OSR_DEFAULT_AXIS_MAPPING_STRATEGY","TRADITIONAL_GIS_ORDER"); OSGeo.GDAL.Gdal.SetConfigOption("CPL_LOG",null); OSGeo.OSR.Osr.SetPROJSearchPaths(new[]{projData}); OSGeo.GDAL.Gdal.UseExceptions(); OSGeo.OSR.Osr.UseExceptions();
                GdalDataPath=gdalData; ProjDataPath=projData; GdalVersion=OSGeo.GDAL.Gdal.VersionInfo("RELEASE_NAME"); ProjVersion=$"{OSGeo.OSR.Osr.GetPROJVersionMajor()}.{OSGeo.OSR.Osr.GetPROJVersionMinor()}.{OSGeo.OSR.Osr.GetPROJVersionMicro()}";
                // This self-check exercises PROJ with real data. Longitude 9°E is the central
                // meridian of UTM zone 32N (EPSG:32632), so the easting must equal the 500000 m
                // false easting. _initialized is set only after it passes, so a failed run is
                // retried on the next call.
                using (var wgs = CrsUtil.CreateWgs84()) using (var utm = new OSGeo.OSR.SpatialReference("")) { utm.ImportFromEPSG(32632); utm.SetAxisMappingStrategy(OSGeo.OSR.AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER); using (var t = CrsUtil.CreateStrictTransform(wgs, utm)) { double[] p={9,47,0}; t.TransformPoint(p); if(Math.Abs(p[0]-500000.0)>1e-6) throw new WorkerException(WorkerExitCodes.Failure,"PROJ self-check failed (EPSG:4326 -> EPSG:32632)."); _initialized=true; } } }
            // The temp directory is applied on every call, even when initialisation was already
            // done.
            if(!string.IsNullOrEmpty(tempDirectory)) OSGeo.GDAL.Gdal.SetConfigOption("CPL_TMPDIR",tempDirectory); }
        /// <summary>
        /// Three candidate folders are checked in order, and the first containing the marker file
        /// wins. Null means none matched.
        /// </summary>
        private static string FindDirectory(string baseDir,string name,string marker)=>new[]{System.IO.Path.Combine(baseDir,name),System.IO.Path.Combine(baseDir,"runtimes","win-x64","native",name),System.IO.Path.Combine(baseDir,"runtimes","any","native",name)}.FirstOrDefault(c=>System.IO.File.Exists(System.IO.Path.Combine(c,marker)));
    }
}
