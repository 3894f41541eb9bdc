/*
 * Abstract source of new ProcessUnit instances for ProcessUnitBank.CreateProcessUnit.
 */
namespace zalvano{
//説明:プロセスユニットを生成するファクトリーの基底クラス
public abstract class ProcessUnitFactory{

    public abstract ProcessUnit CreateProcessUnit();

};
}
