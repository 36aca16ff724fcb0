/*
 * Turns a failed or cancelled operation into one user-facing message in Chinese or English.
 * Failure prefers the error code carried by an ImageOperationException, then falls back on the
 * exception's type, then on the stage name, and ends with a generic message. Cancelled picks its
 * wording from whether writing had begun, the stage, and whether the image was a local file. Both
 * methods are pure: they build a string and change nothing.
 */
using System;
using TorriVel.Imager.Core;

namespace TorriVel.Imager.Windows {
    static class OperationFeedback {
        /// <summary>
        /// Checks run in a fixed order: the known error codes first, then exception types, then the
        /// "inspect" stage, then a catch-all. Any exception that is not an ImageOperationException
        /// has a null code, matches no case and goes on to the type checks.
        /// </summary>
        internal static string Failure(Exception error, string stage, bool zh) {
            // Local helper that picks the Chinese or the English text from the zh flag, so each
            // message is written in both languages side by side.
            string T(string chinese, string english) { return zh ? chinese : english; }
            var code = (error as ImageOperationException)?.Code;
            switch (code) {
                // Denied and required elevation both mean that writing never started, so they
                // share the reassurance that the drive was not touched.
                case "elevation_denied":
                case "elevation_required":
                    return T("未获得写盘权限，尚未开始写入。请重试，并在 Windows 权限提示中允许写盘程序运行。",
                             "Writing has not started because permission was not granted. Retry and allow the writer in the Windows permission prompt.");
                case "target_not_eligible":
                case "system_disk":
                    return T("所选设备已断开、发生变化或受系统保护。请重新连接并选择目标设备。",
                             "The selected drive disconnected, changed or is protected. Reconnect it and select the target again.");
                case "target_too_small":
                    return T("目标设备容量不足，请选择容量不小于镜像写入大小的设备。",
                             "The target is too small. Choose a drive with enough space for the expanded image.");
                case "volume_lock_failed":
                    return T("无法锁定目标设备。请关闭正在使用它的程序；如果镜像保存在目标设备上，请先移到电脑内置磁盘。",
                             "The target could not be locked. Close applications using it. If the image is on the target drive, move it to the PC's internal disk first.");
                case "source_hash_mismatch":
                    return T("镜像未通过校验或无法读取。请重新下载，或重新选择有效的本地镜像，再尝试制作。",
                             "The image failed verification or could not be read. Download it again or select a valid local image before retrying.");
                case "verify_failed":
                    return T("U 盘读取校验失败，不能视为制作成功。请检查连接，尝试其他 USB 接口或设备后重新制作。",
                             "USB read-back verification failed. The drive is not ready. Check the connection and retry with another USB port or drive.");
                case "write_failed":
                    return T("写入失败，U 盘可能只有部分镜像。请检查连接、设备容量及写保护状态，重新制作并完成校验后再使用。",
                             "Writing failed and the drive may contain only part of the image. Check the connection, capacity and write protection, then write and verify it again.");
                // These four codes all mean the image cannot be written as it is, so they share
                // one message that also rules out standard Windows installation ISOs.
                case "invalid_image":
                case "extract_failed":
                case "expanded_size_mismatch":
                case "image_alignment_invalid":
                    return T("镜像损坏或不适合直接写盘。请选择有效的原始磁盘镜像或混合 ISO；普通 Windows 安装 ISO 不受支持。",
                             "The image is damaged or unsuitable for direct writing. Select a valid raw disk image or hybrid ISO. Standard Windows installation ISOs are not supported.");
                case "storage_full":
                    return T("电脑上的下载磁盘空间不足。请释放空间后重试，或选择已经下载的本地镜像。",
                             "The PC's download disk is full. Free some space and retry, or choose an image you have already downloaded.");
                case "download_http":
                    return T("镜像服务器未能提供文件。请稍后重试，或使用已下载的镜像。",
                             "The image server could not provide the file. Retry later or use an image you have already downloaded.");
                case "download_size_mismatch":
                    return T("下载内容与镜像目录不一致，已停止制作。请重新下载，问题持续时查看诊断日志。",
                             "The download does not match the image catalogue. Creation has stopped. Download it again and check Diagnostics if the problem persists.");
                case "download_incomplete":
                    return T("下载尚未完成。已保留可续传部分，再次点击“制作 U 盘”可继续尝试。",
                             "The download is incomplete. Partial data has been kept. Select Create USB again to retry.");
            }

            if (error is TimeoutException)
                return T("连接或设备响应超时。请检查连接后重试；已下载的部分会尝试续传。",
                         "The connection or device timed out. Check the connection and retry; partial downloads can be resumed.");
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // they have to be tested before the general IOException branch below, or that branch
            // would claim them.
            if (error is System.IO.FileNotFoundException || error is System.IO.DirectoryNotFoundException)
                return T("所需文件已移动或删除。请重新选择镜像；如果程序文件缺失，请重新下载 TorriVel Imager。",
                         "A required file was moved or deleted. Select the image again. If an application file is missing, download TorriVel Imager again.");
            if (error is UnauthorizedAccessException)
                return T("无法访问所需文件或文件夹。请将镜像放到可读取的位置，并检查文件夹权限。",
                         "A required file or folder is inaccessible. Move the image to a readable location and check folder permissions.");
            if (error is System.IO.IOException) {
                // The low 16 bits of HResult hold the Win32 error code. Only 112 and 39 are
                // redirected here. Any other IOException falls through to the stage check and the
                // generic message.
                int win32 = error.HResult & 0xffff;
                // Calls itself with a synthetic ImageOperationException so the storage_full
                // wording lives in one place. The recursion ends at once because that code is
                // matched in the switch.
                if (win32 == 112 || win32 == 39) return Failure(new ImageOperationException("storage_full", "Disk full"), stage, zh);
            }
            if (error is System.Net.Http.HttpRequestException)
                return T("网络连接失败。请检查网络后重试；已下载的部分会尝试续传。",
                         "The network connection failed. Check your connection and retry; partial downloads can be resumed.");
            // An unclassified failure while inspecting gets specific advice, including the rule
            // that an archive must hold exactly one image.
            if (stage == "inspect")
                return T("无法检查这个镜像。请确认文件完整、可读取，且压缩包只包含一份镜像。",
                         "This image could not be inspected. Check that it is complete, readable and, if archived, contains only one image.");
            return T("操作未能完成。请重试，问题持续时查看诊断日志。",
                     "The operation could not be completed. Retry and check Diagnostics if the problem persists.");
        }

        /// <summary>
        /// The first match wins. A cancelled write always warns that the drive must be rewritten,
        /// even during a download-like stage, because the drive may hold a partial image.
        /// </summary>
        internal static string Cancelled(bool writing, string stage, bool localImage, bool zh) {
            if (writing)
                return zh ? "制作已取消。请重新制作并完成校验后，再使用此 U 盘。"
                          : "Creation was cancelled. Write and verify this USB drive again before using it.";
            // These three stages count as downloading, when resumable data is kept. A local image
            // has no download, so it skips this message even in these stages.
            bool downloading = stage == "download" || stage == "checksum" || stage == "retrying";
            if (!localImage && downloading)
                return zh ? "操作已取消，已下载的数据会保留。再次点击“制作 U 盘”可继续下载或校验。"
                          : "Cancelled. Downloaded data has been kept. Select Create USB again to resume downloading or verification.";
            if (stage == "inspect")
                return zh ? "镜像检查已取消，原有选择未更改。"
                          : "Image inspection was cancelled. Your previous selection is unchanged.";
            return zh ? "操作已取消。" : "Cancelled.";
        }
    }
}
