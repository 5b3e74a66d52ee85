/*
 * Static helpers for log upload and for Telerik filter descriptors. UploadLogging sends the
 * in-memory debug log to the server through PostData, and logs any failure instead of throwing.
 * CompareFilters checks two filter lists for equality position by position, recursing into
 * composite filters. PrepareFilterTypes walks a filter tree and sets each simple filter's
 * MemberType from a column-to-type mapping. Both public overloads turn their input, a dictionary
 * or two parallel ArrayLists, into parallel lists for one recursive worker.
 */
using Microsoft.Extensions.Logging;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using Exception = System.Exception;
using Telerik.DataSource;

namespace PririDex.Infrastructure.Data
{
   public abstract class Helper
   {
      public static async Task UploadLogging( MemoryLogger logger, IAccountManagement stateProvider )
      {
         // Uploads run only when the logger has Debug enabled and holds entries, so an empty log
         // sends nothing.
         if ( !logger.IsEnabled( LogLevel.Debug ) ) return;
         List<MemoryLoggerItem> items = logger.GetCurrentLog();
         if ( items.Count == 0 ) return;

         try
         {
            // If the state provider reports offline, PostDataObject returns default without
            // sending, so nothing is uploaded and no exception reaches the catch.
            PostData<LogStartUpResponse> posting = new PostData<LogStartUpResponse>( stateProvider );

            UploadLogsRequest request = new UploadLogsRequest
            {
               Token = stateProvider.GetTokenId(),
               LogItems = items
            };

            // The returned value is discarded, and whether the upload succeeded is not checked
            // here.
            await posting.PostDataObject( "UploadLogEvents", stateProvider.GetHttpClient(), request, typeof( UploadLogsRequest ) );
         }
         catch( Exception exc )
         {
            Log4NetLogger.Debug( typeof( Helper ), "UploadLogging failed", exc );
         }
      }

      /// <summary>
      /// Order-sensitive. Composite filters are matched by index first, then simple filters by
      /// index on Member and Value only, so other properties such as the operator don't affect the
      /// result. Example: [Name="a", Age=3] against [Age=3, Name="a"] returns false at index 0.
      /// </summary>
      public static bool CompareFilters( IList<IFilterDescriptor> filter1, IList<IFilterDescriptor> filter2 )
      {
         IEnumerable<CompositeFilterDescriptor> compositefilterDescriptorCollection = filter1.OfType<CompositeFilterDescriptor>();
         IEnumerable<CompositeFilterDescriptor> compositefilterDescriptorCollection2 = filter2.OfType<CompositeFilterDescriptor>();

         // Materialises each OfType sequence once, so the Count and ToList calls below don't rerun
         // the filtering.
         IEnumerable<CompositeFilterDescriptor> compositefilterDescriptorCollection1 = compositefilterDescriptorCollection!
            as CompositeFilterDescriptor[] ?? compositefilterDescriptorCollection.ToArray();
         IEnumerable<CompositeFilterDescriptor> compositefilterDescriptorCollection2Ex = compositefilterDescriptorCollection2!
            as CompositeFilterDescriptor[] ?? compositefilterDescriptorCollection2.ToArray();

         // Differing composite counts fail at once, before any recursion.
         if ( compositefilterDescriptorCollection1.Count() != compositefilterDescriptorCollection2Ex.Count() )
            return false;

         List<CompositeFilterDescriptor> compositefilterDescriptorList1 = compositefilterDescriptorCollection1.ToList();
         List<CompositeFilterDescriptor> compositefilterDescriptorList2 = compositefilterDescriptorCollection2Ex.ToList();

         bool bCompare = true;
         for ( int i = 0; i < compositefilterDescriptorList1.Count; i++ )
         {
            // Each composite pair is compared recursively on its own child descriptors, and the
            // first mismatch stops the loop.
            bCompare = CompareFilters( compositefilterDescriptorList1[i].FilterDescriptors, compositefilterDescriptorList2[i].FilterDescriptors );
            if ( !bCompare ) break;
         }

         if ( !bCompare ) return bCompare;

         List<FilterDescriptor> filterDescriptorCollection1 = filter1.OfType<FilterDescriptor>().ToList();
         List<FilterDescriptor> filterDescriptorCollection2 = filter2.OfType<FilterDescriptor>().ToList();

         if ( filterDescriptorCollection1.Count != filterDescriptorCollection2.Count ) return false;

         for ( int i = 0; i < filterDescriptorCollection1.Count; i++ )
         {
            if ( !filterDescriptorCollection1[i].Member.Equals( filterDescriptorCollection2[i].Member ) )
            {
               bCompare = false;
               break;
            }

            // Values are compared with object.Equals on boxed values, so 3 and 3L, or an int and a
            // double of equal value, count as different.
            if ( !Equals( filterDescriptorCollection1[i].Value, filterDescriptorCollection2[i].Value ) )
            {
               bCompare = false;
               break;
            }
         }

         return bCompare;
      }

      /// <summary>
      /// The dictionary becomes two parallel lists; each key is added in the same step as its own
      /// value, keeping the pairs aligned.
      /// </summary>
      public static void PrepareFilterTypes( IList<IFilterDescriptor> filters, Dictionary<string, Type> gridPropertyTypes )
      {
         List<string> columns = new List<string>();
         List<Type> types = new List<Type>();

         foreach ( KeyValuePair<string, Type> kvp in gridPropertyTypes )
         {
            columns.Add( kvp.Key );
            types.Add( kvp.Value );
         }

         PrepareFilterTypes( filters, columns, types );
      }

      static void PrepareFilterTypes( IList<IFilterDescriptor> filters, List<string> columns, List<Type> types )
      {
         // Composite filters are handled depth first, so simple filters nested at any level get
         // typed.
         foreach ( CompositeFilterDescriptor compositeFilter in filters.OfType<CompositeFilterDescriptor>() )
         {
            PrepareFilterTypes( compositeFilter.FilterDescriptors, columns, types );
         }

         foreach ( FilterDescriptor filter in filters.OfType<FilterDescriptor>() )
         {
            // Members missing from the mapping get a string type.
            filter.MemberType = GetPropertyType( filter.Member, columns, types );
         }
      }

      /// <summary>
      /// Nulls are skipped in each list on its own, so both lists need nulls at the same positions
      /// or none; otherwise later names pair with the wrong types.
      /// </summary>
      public static void PrepareFilterTypes( IList<IFilterDescriptor> filters, System.Collections.ArrayList columns, System.Collections.ArrayList types )
      {
         List<string> columnList = new List<string>();
         List<Type> typeList = new List<Type>();

         foreach ( object column in columns )
         {
            if ( column != null ) columnList.Add( column.ToString() );
         }

         foreach ( object type in types )
         {
            if ( type != null ) typeList.Add( (Type)type );
         }

         PrepareFilterTypes( filters, columnList, typeList );
      }

      /// <summary>
      /// Case-sensitive linear search; with duplicate column names the first one wins. Empty or
      /// unmatched names fall back to string.
      /// </summary>
      static Type GetPropertyType( string columnName, List<string> columns, List<Type> types )
      {
         if ( string.IsNullOrEmpty( columnName ) ) return GetNullableType( typeof( string ) );

         for ( int i = 0; i < columns.Count; i++ )
         {
            if ( columns[i] == columnName ) return GetNullableType( types[i] );
         }

         return GetNullableType( typeof( string ) );
      }

      /// <summary>
      /// Example: int becomes int?, int? stays int?, and string stays string because reference
      /// types are already nullable.
      /// </summary>
      public static Type GetNullableType( Type type )
      {
         // Use Nullable.GetUnderlyingType() to remove the Nullable<T> wrapper if type is already nullable.
         type = Nullable.GetUnderlyingType( type ) ?? type;
         if ( type.IsValueType ) return typeof( Nullable<> ).MakeGenericType( type );
         return type;
      }
   }
}
