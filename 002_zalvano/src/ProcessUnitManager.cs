/*
 * Holds shared id constants: 0 marks an invalid unique id or connection id, and generated ids
 * occupy bits 0 to 50, below both mask bits.
 */
namespace zalvano{
public class ProcessUnitManager{

    //==========
    // 定義
    //==========
    public static ulong INVALID_PUUID       = 0;
    public static uint  INVALID_CONNID      = 0;
    public static ulong PUUIDMASK_RELAYADDR = 0x0008000000000000;
    public static ulong PUUIDMASK_TEMPADDR  = 0x0010000000000000;

    public ProcessUnitManager(){
    }
};
}
