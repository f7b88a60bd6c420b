// Stand-in for the CAD host programs (AutoCAD, GstarCAD, ZWCAD) and the parts of their .NET API
// that the plug-ins call; it is not the real API. One source, built once per host: the build's
// define picks the namespaces. These global usings let the stand-in's own files reach each other.
#if AUTOCAD
global using Autodesk.AutoCAD.ApplicationServices;
global using Autodesk.AutoCAD.Colors;
global using Autodesk.AutoCAD.DatabaseServices;
global using Autodesk.AutoCAD.EditorInput;
global using Autodesk.AutoCAD.Geometry;
global using Autodesk.AutoCAD.Runtime;
global using Autodesk.AutoCAD.Windows;
global using HostException = Autodesk.AutoCAD.Runtime.Exception;
#elif GSTARCAD
global using GrxCAD.ApplicationServices;
global using GrxCAD.Colors;
global using GrxCAD.DatabaseServices;
global using GrxCAD.EditorInput;
global using GrxCAD.Geometry;
global using GrxCAD.Runtime;
global using GrxCAD.Windows;
global using HostException = GrxCAD.Runtime.CadException;
#elif ZWCAD
global using ZwSoft.ZwCAD.ApplicationServices;
global using ZwSoft.ZwCAD.Colors;
global using ZwSoft.ZwCAD.DatabaseServices;
global using ZwSoft.ZwCAD.EditorInput;
global using ZwSoft.ZwCAD.Geometry;
global using ZwSoft.ZwCAD.Runtime;
global using ZwSoft.ZwCAD.Windows;
global using HostException = ZwSoft.ZwCAD.Runtime.CadException;
#endif
