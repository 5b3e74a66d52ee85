// Stand-in for Telerik.DataSource: usings shared by its files.
global using System.Collections;
