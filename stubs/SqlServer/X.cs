namespace Microsoft.Data.SqlClient { class X {} }
