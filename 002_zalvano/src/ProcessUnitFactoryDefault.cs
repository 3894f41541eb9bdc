/*
 * Supplies a plain ProcessUnit, with only base-class message handling, for
 * ProcessUnitBank.CreateProcessUnit.
 */
namespace zalvano{
    // ProcessUnitBankクラスのCreateProcessUnit()へ渡し、
    // 基本のProcessUnitを生成するためのファクトリークラス。
    public class ProcessUnitFactoryDefault : ProcessUnitFactory{
        public override ProcessUnit CreateProcessUnit(){
            return new ProcessUnit();
        }
    };
    }
