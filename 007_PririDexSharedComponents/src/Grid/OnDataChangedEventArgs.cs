/*
 * Event data naming the grid and data call behind a change.
 */
using System;

namespace PririDex.SharedComponents.Grid
{
    public class OnDataChangedEventArgs : EventArgs
    {
        public SmGrid? Grid { set; get; }
        
        public FetchDataDtsCall? DataCall { set; get; }
    }
}
