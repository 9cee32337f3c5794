/*
 * Turns one JSON metadata object into typed properties of a node. Update reads the object's
 * properties by lower-cased key and passes each known key to a setter or a nested parser. The
 * data-type text becomes a CLR Type, a comma-separated flag string becomes a WebXiNodeFlags value,
 * an actions array becomes action objects, and a domain object becomes intervals plus a name/value
 * list. A "value" key goes to the owning node and is not kept here. The DebugWrite methods walk
 * the same tree and write each level's fields to Trace with a shared indent prefix.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Communication.WebXi
{
	/// <summary>
	/// Holds one node's metadata. The constructor sets defaults (string type, no flags, empty
	/// strings and collections), so a node whose JSON lacks a key still reports usable values.
	/// </summary>
	internal class WebXiMetadata : IWebXiMetadata, IDisposable
	{
		private bool m_disposed;

		public IWebXiNode Node { get; internal set; }
		public Type DataType { get; internal set; }
		public bool IsVector { get; internal set; }
		public WebXiNodeFlags Flags { get; internal set; }
		public string Description { get; internal set; }
		public IList<IWebXiMetadataAction> Actions { get; internal set; }
		public IWebXiMetadataDomain Domain { get; internal set; }
		public string LocalName { get; internal set; }
		public string DisplayHint { get; internal set; }

		internal WebXiMetadata( IWebXiNode node )
		{
			Node        = node;
			IsVector    = false;
			DataType    = typeof( string );
			Flags       = WebXiNodeFlags.None;
			Description = string.Empty;
			Actions     = new List<IWebXiMetadataAction>( );
			Domain      = new WebXiMetadataDomain( );
			LocalName   = string.Empty;
			DisplayHint = string.Empty;
		}

		/// <summary>
		/// Keys are lower-cased before matching, so "DataType" and "datatype" reach the same case.
		/// Only keys present in the token change anything, and absent ones keep their earlier or
		/// default value, so repeated calls merge. The "value" case casts Node to WebXiClientNode,
		/// so that case needs the node passed to the constructor to be of that type, or the cast
		/// throws InvalidCastException.
		/// </summary>
		internal void Update( JToken token )
		{
			var props = token.Children<JProperty>( );
			foreach ( var prop in props )
			{
				switch ( prop.Name.ToLowerInvariant( ) )
				{
					case "datatype":     UpdateDataType( prop.Value ); break;
					case "flags":        UpdateFlags( prop.Value ); break;
					case "description":  Description = prop.Value.ToString( ); break;
					case "actions":      UpdateActions( prop.Value ); break;
					case "domain":       ( ( WebXiMetadataDomain ) Domain ).Update( prop.Value ); break;
					case "localname":    LocalName = prop.Value.ToString( ); break;
					case "displayhint":  DisplayHint = prop.Value.ToString( ); break;
					case "value":        ( ( WebXiClientNode ) Node ).Update( prop.Value ); break;
					// A JSON true gives the text "True", which lower-cases to "true" and sets the
					// flag; any other text, such as "1" or "yes", gives false.
					case "isvector":     IsVector = prop.Value.ToString( ).ToLowerInvariant( ) == "true"; break;
					default:             Trace.WriteLine( "Ignoring unknown metadata node: " + prop.Name ); break;
				}
			}
		}

		private void UpdateDataType( JToken value )
		{
			// Matching ignores case. The complex types and any unknown name throw before the
			// assignment, so DataType keeps its previous value.
			var datatype = value.ToString( ).ToLowerInvariant( );
			switch ( datatype )
			{
				case "string":     DataType = typeof( string ); break;
				case "int8":       DataType = typeof( sbyte ); break;
				case "int16":      DataType = typeof( short ); break;
				case "int32":      DataType = typeof( int ); break;
				case "int64":      DataType = typeof( long ); break;
				case "uint8":      DataType = typeof( byte ); break;
				case "uint16":     DataType = typeof( ushort ); break;
				case "uint32":     DataType = typeof( uint ); break;
				case "uint64":     DataType = typeof( ulong ); break;
				case "float32":    DataType = typeof( float ); break;
				case "float64":    DataType = typeof( double ); break;
				case "complex32":  throw new NotImplementedException( "Support for complex32 not implemented yet" );
				case "complex64":  throw new NotImplementedException( "Support for complex64 not implemented yet" );
				case "boolean":    DataType = typeof( bool ); break;
				case "bktimespan": DataType = typeof( BKTimeSpan ); break;
				default:           throw new ArgumentException( "Unknown metadata datatype '" + datatype + "'" );
			}
		}
		private void UpdateFlags( object value )
		{
			// Flags are cleared first, so the result reflects only the new string. For example,
			// "A,B" splits into "A" and "B", each parsed with ignoreCase and OR-ed in, while a
			// part that fails to parse is traced and skipped.
			Flags       = WebXiNodeFlags.None;
			var sflags  = value.ToString( ).Split( ',' );
			foreach ( var sflag in sflags )
			{
				WebXiNodeFlags flag;
				if ( !Enum.TryParse( sflag, true, out flag ) )
				{
					Trace.WriteLine( "Skipping unknown metadata flag '" + sflag + "'" );
				}
				else Flags |= flag;
			}
		}

		/// <summary>
		/// Builds one action from the name, argument and description properties, matched without
		/// case and ignoring any others. If no non-empty name was found it returns null, not an
		/// action.
		/// </summary>
		private IWebXiMetadataAction CreateAction( JToken token )
		{
			var name        = "";
			var argument    = "";
			var description = "";

			var props = token.Children<JProperty>( );
			foreach ( var prop in props )
			{
				var propname = prop.Name.ToLowerInvariant( );
				switch ( propname )
				{
					case "name":           name = prop.Value.ToString( ); break;
					case "argument":       argument = prop.Value.ToString( ); break;
					case "description":    description = prop.Value.ToString( ); break;
				}
			}

			return (name != "" ? new WebXiMetadataAction( name, argument, description ) : (WebXiMetadataAction) null );
		}
		private void UpdateActions( JToken token )
		{
			// A new list is built and then assigned, so each actions token replaces the earlier
			// actions instead of adding to them, with one entry per child, whatever CreateAction
			// returns.
			var actions = new List<IWebXiMetadataAction>( );
			var children = token.Children( );
			foreach ( var child in children ) actions.Add( CreateAction( child ) );
			Actions = actions;
		}

		/// <summary>
		/// Writes DataType every time and the other fields only when they differ from their
		/// defaults, with Flags shown as its integer value. Each action and then the domain follow
		/// at the same indent.
		/// </summary>
		internal void DebugWrite( string indent = "" )
		{
			Trace.WriteLine( string.Format( "{0}DataType:    {1}", indent, DataType ) );
			if ( IsVector                 ) Trace.WriteLine( string.Format( "{0}IsVector:    {1}", indent, IsVector ) );
			if ( Flags != WebXiNodeFlags.None ) Trace.WriteLine( string.Format( "{0}Flags:       {1}", indent, ( int ) Flags ) );
			if ( !string.IsNullOrEmpty( Description ) ) Trace.WriteLine( indent + "Description: " + Description );
			if ( !string.IsNullOrEmpty( LocalName   ) ) Trace.WriteLine( indent + "LocalName:   " + LocalName );
			if ( !string.IsNullOrEmpty( DisplayHint ) ) Trace.WriteLine( indent + "DisplayHint: " + DisplayHint );
			foreach ( var action in Actions ) ( ( WebXiMetadataAction ) action ).DebugWrite( indent );
			( ( WebXiMetadataDomain ) Domain ).DebugWrite( indent );
		}

		/// <summary>
		/// Runs the dispose step and suppresses finalization; the m_disposed guard makes any later
		/// call return at once.
		/// </summary>
		public void Dispose( )
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		 private void Dispose( bool disposing )
		 {
			  if ( m_disposed ) return;
			  if ( disposing  ) { }
			  m_disposed   = true;
		 }
	}
  
	/// <summary>
	/// One range of allowed values. The bounds and step start as null, meaning not given, and Type
	/// starts as Continous.
	/// </summary>
	internal class WebXiMetadataDomainInterval : IWebXiMetadataDomainInterval
	{
		public object Low { get; internal set; }
		public object High { get; internal set; }
		public object StepSize { get; internal set; }
		public WebXiDomainIntervalType Type { get; internal set; }

		public WebXiMetadataDomainInterval( )
		{
			Type     = WebXiDomainIntervalType.Continous;
			Low      = null;
			High     = null;
			StepSize = null;
		}

		/// <summary>
		/// Bounds and step are converted by WebXiClientNode.GetTokenValue, so their runtime type
		/// comes from that conversion and not from the metadata DataType. A type string that fails
		/// to parse falls back to Continous instead of throwing.
		/// </summary>
		internal void Update( JToken token )
		{
			var children = token.Children<JProperty>( );
			foreach ( var child in children )
			{
				switch ( child.Name.ToLowerInvariant( ) )
				{
					case "low":       Low      = WebXiClientNode.GetTokenValue( child.Value ); break;
					case "high":      High     = WebXiClientNode.GetTokenValue( child.Value ); break;
					case "stepsize":  StepSize = WebXiClientNode.GetTokenValue( child.Value ); break;
					case "type":
						var type = child.Value.ToString( );
						WebXiDomainIntervalType etype;
						if ( !Enum.TryParse( type, true, out etype ) ) etype = WebXiDomainIntervalType.Continous;
						Type = etype;
					break;
				}
			}
		}
		internal void DebugWrite( string indent = "" )
		{
			// Writes the whole interval on one line and leaves out null parts, e.g. the Type
			// followed by "L: 0 H: 10 " when only the bounds are set.
			Trace.Write( string.Format( "{0}Interval: {1}: ", indent, Type ) );
			if ( Low      != null ) Trace.Write( string.Format( "L: {0} ", Low ) );
			if ( High     != null ) Trace.Write( string.Format( "H: {0} ", High ) );
			if ( StepSize != null ) Trace.Write( string.Format( "S: {0} ", StepSize ) );
			Trace.WriteLine( "" );
		}
	}

	/// <summary>
	/// An enumerated domain kept as separate name and value lists; each is parsed on its own, so
	/// its length comes straight from the JSON.
	/// </summary>
	internal class WebXiMetadataDomainList : IWebXiMetadataDomainList
	{
		public IEnumerable<object> Values { get; internal set; }
		public IEnumerable<string> Names { get; internal set; }

		public WebXiMetadataDomainList( )
		{
			Values = new List<object>( );
			Names  = new List<string>( );
		}

		private List<string> GetListNames( JToken token )
		{
			var names = new List<string>( );
			// Children<JValue> gives only the scalar items of the array, so nested objects or
			// arrays inside it are skipped.
			var children = token.Children<JValue>( );
			foreach ( var child in children ) names.Add( child.ToString( ) );
			return names;
		}

		private List<object> GetListValues( JToken token )
		{
			var values = new List<object>( );
			var children = token.Children<JValue>( );
			foreach ( var child in children ) values.Add( WebXiClientNode.GetTokenValue( child ) );
			return values;
		}

		/// <summary>
		/// A missing key leaves the earlier list in place, while a present key replaces that list
		/// entirely.
		/// </summary>
		internal void Update( JToken token )
		{
			var children = token.Children<JProperty>( );
			foreach ( var child in children )
			{
				switch ( child.Name.ToLowerInvariant( ) )
				{
					case "names":   Names  = GetListNames( child.Value ); break;
					case "values":  Values = GetListValues( child.Value ); break;
				}
			}
		}
		internal void DebugWrite( string indent = "" )
		{
			// Nothing is written when both lists are empty. The first flag puts each section label
			// once, before its items.
			if ( Names.Count( ) == 0 && Values.Count( ) == 0 ) return;

			Trace.Write( indent + "List: " );
			bool first = true;
			foreach ( var name in Names )
			{
				if ( first ) Trace.Write( "Names: " );
				first = false;
				Trace.Write( "'" + name + "', " );
			}
			first = true;
			foreach ( var value in Values )
			{
				if ( first ) Trace.Write( "Values: " );
				first = false;
				Trace.Write( string.Format( "{0}, ", value ) );
			}
			Trace.WriteLine( "" );
		}
	}

	/// <summary>
	/// Groups the list and interval limits for a node's value.
	/// </summary>
	internal class WebXiMetadataDomain : IWebXiMetadataDomain
	{
		private bool m_disposed;

		public IEnumerable<IWebXiMetadataDomainInterval> Intervals { get; private set; }
		public IWebXiMetadataDomainList List { get; internal set; }

		public WebXiMetadataDomain( )
		{
			Intervals = new List<IWebXiMetadataDomainInterval>( );
			List      = new WebXiMetadataDomainList( );
		}
		/// <summary>
		/// Each interval property found adds a new interval. Intervals is then replaced by this
		/// update's set, so an update with no interval clears them. The list, in contrast, is
		/// updated in place and kept.
		/// </summary>
		internal void Update( JToken token )
		{
			var intervals = new List<IWebXiMetadataDomainInterval>( );
			var children = token.Children<JProperty>( );
			foreach ( var child in children )
			{
				switch ( child.Name.ToLowerInvariant( ) )
				{
					case "list":
						( ( WebXiMetadataDomainList ) List ).Update( child.Value );
					break;

					case "interval":
						var intv = new WebXiMetadataDomainInterval( );
						intv.Update( child.Value );
						intervals.Add( intv );
					break;
				}
			}
			Intervals = intervals;
		}
		internal void DebugWrite( string indent = "" )
		{
			// Intervals are written before the list; both casts assume the concrete classes
			// created in this file.
			foreach ( var interval in Intervals ) ( ( WebXiMetadataDomainInterval ) interval ).DebugWrite( indent );
			( ( WebXiMetadataDomainList ) List ).DebugWrite( indent );
		}
		/// <summary>
		/// Marks the domain disposed and suppresses finalization; a repeated call returns at the
		/// guard.
		/// </summary>
		public void Dispose( )
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		private void Dispose( bool disposing )
		{
			if ( m_disposed ) return;
			if ( disposing  ) { }
			m_disposed   = true;
		}
	}

	/// <summary>
	/// A named action with an argument and description, read-only outside the class.
	/// </summary>
	internal class WebXiMetadataAction : IWebXiMetadataAction, IDisposable
	{
		private bool m_disposed;

		public string Name { get; private set; }
		public string Argument { get; private set; }
		public string Description { get; private set; }

		internal WebXiMetadataAction( string name, string argument, string description )
		{
			Name = name;
			Argument = argument;
			Description = description;
		}
		internal void DebugWrite( string indent = "" )
		{
			Trace.WriteLine( indent + "Action " + Name + ": A: " + Argument + " D: " + Description );
		}

		public void Dispose( )
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		 private void Dispose( bool disposing )
		 {
			  if ( m_disposed ) return;
			  if ( disposing  ) { }
			// Disposal clears the strings, so reading them afterwards returns null.
			Name        = null;
			Argument    = null;
			Description = null;
			  m_disposed   = true;
		 }
	}
}
