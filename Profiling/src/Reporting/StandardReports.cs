using Brareza.Profiling.Reporting;

// The reports of this assembly go under "$\Standard"; the XML ones are in the embedded
// StandardReports.xml.
[assembly: ReportPack( "Standard" )]
[assembly: XmlReport( "StandardReports.xml", Embedded = true )]
