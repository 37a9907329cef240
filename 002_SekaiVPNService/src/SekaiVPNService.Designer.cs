namespace SekaiVPNService {
    partial class SekaiVPNService {
        /// <summary> 
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region コンポーネント デザイナーで生成されたコード

        /// <summary> 
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent() {
            // 
            // SekaiVPNService
            //
            this.ServiceName = "SekaiVPNService";
        }

        #endregion
    }
}
