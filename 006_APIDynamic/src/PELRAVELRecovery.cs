namespace API_Dynamic
{
    /// <summary>The component's run state, of the same shape as System Restore's and Burn Recovery's.</summary>
    public class PELRAVELRecovery
    {
        internal int CurCounts = 0;
        internal string _perfMonData = "";

        internal void Process_Main()
        {
        }
    }
}
