using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Database;
using Database.Playback;
using DBCommon;

namespace Framealyzer.Internals
{
    public partial class TestInterface
    {
        /// <summary>
        /// Writes the selected metrics of the selected ergs (every erg when none is selected) to a
        /// CSV file, replacing it, in the layout of the metric export: a header of
        /// "Event,EventType" and the metrics' symbolic names, then one row per erg, "0.index,"
        /// followed by its values. Values are those of the current version (the original while
        /// nothing is modified), written without group separators and with a '.' decimal point.
        /// Blocks until the values arrive.
        /// </summary>
        public void MetricSaveCsv( string filename )
        {
            List<ID> ergs = ( m_selectedErgs.Count > 0 ? m_selectedErgs : m_ergIDs )
                .OrderBy( id => m_ergIDs.IndexOf( id ) ).ToList();
            VERSION version = m_cutie.EverythingIsTheOriginalVersion ? VERSION.ORIGINAL : VERSION.MODIFIED;

            MetricValueSet values = null;
            using ( AutoResetEvent done = new AutoResetEvent( false ) )
            {
                m_cutie.GetErgMetrics( ergs, m_selectedMetrics, ( mvs ) =>
                    {
                        values = mvs;
                        done.Set();
                    },
                    version, false );
                done.WaitOne();
            }
            if ( values == null )
            {
                throw new Exception( "No metric values were returned." );
            }

            StringBuilder csv = new StringBuilder( "Event,EventType" );
            foreach ( MetricValues metric in values.ValueList )
            {
                csv.Append( "," ).Append( m_metricInfo[metric.MetricID].SymbolicName );
            }
            csv.AppendLine();

            // Values follow the order of the set's IDs, one list per metric.
            for ( int i = 0; i < values.IDs.Count; i++ )
            {
                csv.Append( "0." ).Append( m_ergIDs.IndexOf( values.IDs[i] ) ).Append( "," );
                foreach ( MetricValues metric in values.ValueList )
                {
                    csv.Append( "," ).Append( metric.Values[i].value.ToString( CultureInfo.InvariantCulture ) );
                }
                csv.AppendLine();
            }

            File.WriteAllText( filename, csv.ToString() );
            m_writer.WriteLine( "Saved {0} metrics of {1} ergs to {2}.", values.ValueList.Count, values.IDs.Count, filename );
        }
    }
}
