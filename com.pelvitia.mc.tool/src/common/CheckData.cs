namespace com.pelvitia.mc.tool.common
{
    /// <summary>
    /// NATチェックの入力と途中結果
    /// </summary>
    public class CheckData
    {
        /// <summary>自端末のIPアドレス</summary>
        public string NetworkIP { get; set; }

        /// <summary>Server2(CHANGED-ADDRESS)のIPアドレス</summary>
        public string ChangeIP { get; set; }

        /// <summary>Server2(CHANGED-ADDRESS)のポート</summary>
        public int ChangePort { get; set; }

        /// <summary>NAT種別</summary>
        public int NATType { get; set; }

        /// <summary>サーバから見たIPアドレス(XOR-MAPPED)</summary>
        public string WANIP { get; set; }

        /// <summary>サーバから見たポート(XOR-MAPPED)</summary>
        public int WANPort { get; set; }
    }
}
