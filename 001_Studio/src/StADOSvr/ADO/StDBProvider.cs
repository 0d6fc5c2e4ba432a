using System;

namespace StADOSvr.ADO
{
    public class StDBProvider
    {
        /// <summary>
        /// プロバイダ名
        /// </summary>
        public string name;
        /// <summary>
        /// データベースのデフォルトのセーブ間隔
        /// </summary>
        public int saveMSec;
        /// <summary>
        /// provider動的ロード用assembly(dll)名
        /// </summary>
        public string assembly;
        /// <summary>
        /// connectionクラス名
        /// </summary>
        public string connectionClass;
        /// <summary>
        /// dataAdapterクラス名
        /// </summary>
        public string dataAdapterClass;
        /// <summary>
        /// commandBuilderクラス名
        /// </summary>
        public string commandBuilderClass;
        /// <summary>
        /// カラムデリミタ(前)
        /// </summary>
        public string columnDelimiterPrefix;
        /// <summary>
        /// カラムデリミタ(後)
        /// </summary>
        public string columnDelimiterSuffix;
        /// <summary>
        /// テーブルデリミタ(前)
        /// </summary>
        public string tableDelimiterPrefix;
        /// <summary>
        /// テーブルデリミタ(後)
        /// </summary>
        public string tableDelimiterSuffix;
        /// <summary>
        /// データ代入時の文字列を囲むための文字列
        /// </summary>
        public string valueString;
        /// <summary>
        /// 数値データに付く文字列 MySQL用の0埋めのため(valueAddNumber = true時のみ)
        /// </summary>
        public string valueStringPrefix;
        /// <summary>
        /// 数値データの先頭に valueStringPrefixをつけるか
        /// </summary>
        public bool valueAddNumber;
        /// <summary>
        /// BoolのType
        /// </summary>
        public string boolType;
        /// <summary>
        /// IntegerのType
        /// </summary>
        public string integerType;
        /// <summary>
        /// RealのType
        /// </summary>
        public string realType;
        /// <summary>
        /// stringのType
        /// </summary>
        public string stringType;
        /// <summary>
        /// timeStampのType
        /// </summary>
        public string timeStampType;
        /// <summary>
        /// Select文に top Nを使うか(trueなら使う)
        /// </summary>
        public bool enableTop;
        public bool singleConnection = true;

        public StDBProvider(string name)
        {
            this.name = name.ToUpper();
        }

    }
}
