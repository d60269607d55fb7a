namespace NorveTor.Runner.Operator
{
    /// <summary>The input of a sync operator's preparation step.</summary>
    internal class PrepareModel
    {
    }

    /// <summary>The input of a sync operator's transfer step.</summary>
    internal class TransferModel
    {
    }

    /// <summary>The input of a sync operator's file-change check.</summary>
    internal class CheckFileChangesModel
    {
    }
}
