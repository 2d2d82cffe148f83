namespace com.sap.bi.et.precalculation.BExPrecInstance
{
    // Event class of a precalculation instance: Module1 only creates it.
    public class BExPrecEvents
    {
    }
}
