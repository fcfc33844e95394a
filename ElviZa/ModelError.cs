/*
 * Holds a fixed table of numeric result codes and the Vietnamese user messages for them, with
 * lookups that either return a message's text or show it in a dialog. GetListMessage builds a new
 * list on every call, and both lookups scan it in order for the first entry whose ResultStyle
 * matches. Code 0 maps to an empty string, the same value GetDetailMessage returns for a code not
 * in the table, which matters to callers that treat an empty message as success.
 */
using System;
using System.Collections.Generic;
namespace ElviZa
{
    /// <summary>
    /// Pairs one result code with its text; entries are rebuilt on each GetListMessage call, so
    /// changing a returned entry does not affect later lookups.
    /// </summary>
    public class ModelError
    {
        public int ResultStyle { get; set; }
        public String DetailStyle { get; set; }
        public ModelError(int result, String detail)
        {
            this.ResultStyle = result;
            this.DetailStyle = detail;
        }

        /// <summary>
        /// Codes run from 0 to 46, each appearing once; 19 and 30 carry the same text. Changing an
        /// entry changes every caller that looks it up, such as the certificate flow, which uses 1,
        /// 5 and 32 to 36.
        /// </summary>
        public static List<ModelError> GetListMessage()
        {
            return new List<ModelError>()
           {
               new ModelError(0, ""),
               new ModelError(1, "Đã tạo chữ ký số thành công"),
               new ModelError(2, "Tạo chữ ký số thật bại. Xin vui lòng thử lại"),
               new ModelError(3, "Bạn đã nhập sai mã PIN. Xin vui lòng thử lại"),
               new ModelError(4, "Lỗi không thể tạo được cặp khóa"),
               new ModelError(5, "Lỗi hệ thống. Xin vui lòng liên hệ kỹ thuật viên"),
               new ModelError(6, "Lỗi không tạo được PKCS7 từ CA"), //Type PKCS7 type
               new ModelError(7, "Không thể tạo được PKCS10 bằng app"),
               new ModelError(8, "Lỗi trong quá trình tạo chữ ký số từ CA. Vui lòng thử lại."),
               new ModelError(9, "Lỗi trong quá trình kết nối CA và API"),
               new ModelError(10, "Lỗi không tìm thấy thông tin khách hàng trên API"),
               new ModelError(11, "Lỗi không thể tạo được cặp khóa"),
               new ModelError(12, "Phiên làm việc đã hết hạn"),
               new ModelError(13, "Không tìm thấy thông tin"),
               new ModelError(14, "Không tìm thấy version của token"),
               new ModelError(15, "Thời gian của máy tính không trùng khớp với giờ hiện tại. Xin vui lòng thiết lập lại cài đặt"),
               new ModelError(16, "Quá trình cấp lỗi không thành công"),
               new ModelError(17, "Vui lòng chỉ cắm 1 USB Token"),
               new ModelError(18, "Vui lòng cắm USB Token vào máy tính"),
               
               new ModelError(19, "Token không có CTS nào để tải giấy chứng nhận. Vui lòng kiểm tra lại!"),
               new ModelError(20, "Yêu cầu tạo CTS này đã được thực hiện trước đó!"),
               new ModelError(21, "Phiên bản token không được hỗ trợ!"),
               new ModelError(22, "Không thể truy cập TMS. Vui lòng kiểm tra lại!"),
               new ModelError(23, "Token không đủ điều kiện cấp bù/gia hạn/thay đổi thông tin!"),

               new ModelError(24, "Quá trình cấp lỗi thành công!"),

               new ModelError(25, "Bạn không có quyền đăng nhập hệ thống CKS mới.\r\n  Xin vui lòng liên hệ Admin để biết thêm chi tiết."),
               new ModelError(26, "Tài khoản không có quyền đăng nhập ứng dụng"),
               new ModelError(27, "Tài khoản hoặc mật khẩu không đúng"),
               new ModelError(28, "Bạn không có quyền truy cập ứng dụng!"),
                 
               new ModelError(29, "Không thể kết nối tới máy chủ"),
               new ModelError(30, "Token không có CTS nào để tải giấy chứng nhận. Vui lòng kiểm tra lại!"),
               new ModelError(31, "Đã có lỗi trong quá trình gửi File. Vui lòng liên hệ Tổng đài để được hỗ trợ!"),
               new ModelError(32, "Xác thực không thành công."),
               new ModelError(33, "Yêu cầu cấp chứng thư số đã được tạo trên hệ thống. Vui lòng chờ CA trả kết quả và thử lại sau."),
               new ModelError(34, "CTS do CA trả về bị lỗi."),
               new ModelError(35, "Không tìm thấy yêu cầu cấp chứng thư số trên hệ thống."),
               new ModelError(36, "Lỗi trong lúc lưu chữ ký số"),
               new ModelError(37, "Token ID không giống nhau. \r\nXin vui lòng sử dụng đúng Token"),
               new ModelError(38, "Hết số lượng đăng ký địa chỉ MAC"),
               new ModelError(39, "Không thể xác định được địa chỉ MAC"),
               new ModelError(40, "Đã thêm thành công địa chỉ MAC vào hệ thống CKS GARROTIA"),
               new ModelError(41, "Thêm địa chỉ MAC thất bại"),
               new ModelError(42, "Địa chỉ MAC đã tồn tại"),
               new ModelError(43, "Địa chỉ MAC không đúng với MAC đã đăng ký trên hệ thống GARROTIA"),

               new ModelError(44, "Máy chủ CA không phản hồi. Không tạo được giấy chứng nhận."),
               new ModelError(45, "Không tìm được giấy chứng nhận."),
               new ModelError(46, "Không thể kết nối tới hệ thống.\r\nXin vui lòng thử lại sau.")
           };

        }


        /// <summary>
        /// Shows the text for num in a modal MessageBoxShows dialog and returns after it closes;
        /// nothing is shown for a code outside 0 to 46, while 0 would show an empty message.
        /// </summary>
        public static void Getlogmessage(int num)
        {
            var messages = ModelError.GetListMessage();


            foreach (var m in messages)
            {
                if (m.ResultStyle.Equals(num))
                {
                    MessageBoxShows sh = new MessageBoxShows(m.DetailStyle, "Thông báo hệ thống");
                    sh.ShowDialog();
                    // Stops at the first match; codes are unique, so this only skips the rest of
                    // the scan.
                    break;
                }
            }

        }
        /// <summary>
        /// Returns the text for resultStyle, or an empty string when no entry matches; with the
        /// table as listed, GetDetailMessage(47) and GetDetailMessage(0) both give an empty string.
        /// </summary>
        public static String GetDetailMessage(int resultStyle)
        {
            List<ModelError> listmessages = ModelError.GetListMessage();

            foreach (ModelError mess in listmessages)
            {
                if (mess.ResultStyle == resultStyle)
                {
                    return mess.DetailStyle;
                }
            }
            return "";
        }

    }
}
