/*
 * Holds two in-memory caption tables, one Chinese and one English, keyed by the same identifiers,
 * and looks text up in whichever table the static Lang field selects. Translate and
 * TranslateFormat serve text on demand. When a key is missing they fall back to the key itself,
 * and when formatting fails they fall back to the raw template. RefreshCaptions relabels a form
 * that is already built: it reverses the old language's table so on-screen text can be matched by
 * exact value, then walks controls, menus and context menus and replaces each matched caption.
 * Lang is shared mutable state read by every lookup, so it must be switched to the new language
 * before RefreshCaptions runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LANVETIA.App
{
    /// <summary>
    /// Static holder for the language choice and both tables; it cannot be instantiated, so callers
    /// reach everything through the class name and share one Lang value.
    /// </summary>
    internal static class Locales
    {
        // "zh" or "en"
        public static string Lang = "zh";

        /// <summary>
        /// Chinese table, used whenever Lang is anything other than "en". Values may hold composite
        /// format items such as {0}, {1:F1} or {0:+0.00;-0.00;0.00}; the last has positive,
        /// negative and zero sections, so 1.234 renders as "+1.23", -0.5 as "-0.50" and 0 as
        /// "0.00". Keys must be unique, because the collection initializer calls Add, and a
        /// duplicate would throw while the class initializes and make the whole class unusable.
        /// </summary>
        private static readonly Dictionary<string, string> Zh = new Dictionary<string, string>
        {
            { "app_title", "JallaRex Stacker （堆堆乐） 免费景深合成软件" },
            { "gpu_mode_settings", "性能模式…" },
            { "gpu_mode_friendly_description", "礼让模式 — 降低 GPU 连续负载，兼顾视频播放和日常操作，合成速度会有所下降。" },
            { "gpu_mode_full_description", "全速模式（默认）— 优先提高合成速度，GPU 占用较高，可能影响视频播放和其他程序的流畅度。" },
            { "gpu_mode_hint", "两种模式使用相同的照片、分辨率和合成算法。设置用于后续任务，并在下次启动时保留。" },
            { "action_raw_conversion", "RAW格式转换…" },
            { "action_about", "关于 JallaRex Stacker Free" },
            { "action_ad_diagnostics", "启动广告诊断…" },
            { "action_check_updates", "检查更新" },
            { "about_title", "关于" },
            { "thread_count", "线程数:" },
            { "btn_open_output_folder", "打开文件夹" },
            { "btn_calibrate", "画比例尺" },
            { "msg_calibrator_missing", "未找到定标程序，请使用包含 ScaleBar 文件夹的完整发布包。" },
            { "image_settings", "图像设置…" },
            { "image_output_format", "默认输出格式" },
            { "image_tiff16", "TIFF（16位）" },
            { "image_settings_hint", "用于后续合成的自动保存和批处理默认格式。\nPNG：8位无损；JPG：8位，质量100；TIFF：每通道16位无损。\n16位TIFF以高精度合成，预览显示为8位。提高输出位深不会恢复原图中不存在的细节。\nTIFF输入需为单页RGB或灰度图，不含透明通道；同组图片需使用相同位深和色彩配置。" },
            { "image_operation_failed", "图像读取或保存失败，请检查文件、路径和可用空间。" },
            { "interface_colors", "设置界面颜色" },
            { "theme_light", "浅色" },
            { "theme_dark", "深色" },
            { "cache_settings", "缓存目录设置…" },
            { "cache_location", "缓存目录" },
            { "cache_browse", "选择…" },
            { "cache_hint", "SSD 优先，尽量和图片放在同一个物理固态硬盘上，并确保有充足的剩余空间。\n设置将用于后续合成的磁盘缓存。" },
            { "cache_free", "剩余可用：{0:F1} GB" },
            { "cache_unavailable", "目录不可用或无法读取剩余空间" },
            { "cache_path_long", "缓存目录路径过长，请选择层级较少的目录。" },
            { "cache_default", "使用系统临时目录" },
            { "settings_apply", "确定" },
            { "settings_cancel", "取消" },
            { "manual_dust", "手动添加脏点" },
            { "manual_dust_count", "手动 {0} / 自动脏点 {1} / 噪点 {2}" },
            { "manual_dust_paused", "手动 {0}（未启用修正）" },
            { "manual_dust_tip", "在左侧原图上拖动圈出脏点。选中手动添加的脏点，按 Del 键可删除。勾选“自动检测脏点并修正”后，手动圈选才参与修正；取消勾选时直接使用原图。再次点击按钮退出圈选。" },
            { "manual_dust_invalid", "手动脏点范围无效，请重新圈选。" },
            { "action_delete_source", "删除" },
            { "action_delete_all_sources", "删除全部" },
            { "check_auto_crop", "自动裁剪边缘" },
            { "status_auto_crop", "正在裁剪拉伸边缘" },
            { "tip_auto_crop", "根据配准变换保留全部图像共同有效的矩形区域，去掉四周拉伸条纹；取消勾选保留完整画幅。" },
            { "action_delete_output", "删除" },
            { "status_output_size", "输出尺寸 {0} × {1}" },
            { "msg_auto_save_failed", "自动保存失败，结果仍在预览中，可右键另存。" },
            { "tip_sequence_warning", "源图像生成时间不规则，可能不是同一序列" },
            { "msg_device_busy", "正在合成，暂时无法切换计算设备。" },
            { "device_backend_hint", "支持 CUDA 的显卡仅列出 CUDA；其余可用显卡列出 OpenCL。\n也可以选择 CPU 完成合成。" },
            { "check_fast_pmax", "快速合成" },
            { "tip_fast_pmax", "快速模式采用较快的配准与融合流程，保留完整图像分辨率；普通模式使用更完整的分析流程。" },
            { "status_fast_done", "快速合成完成" },
            { "status_skipped_results", "已排除 {0} 张历史合成结果" },
            { "status_registration_reused", "已复用配准结果" },
            { "status_aligning", "对齐中" },
            { "status_stacking", "融合中" },
            { "status_check_breathing", "正在检测呼吸效应并估计配准参数…" },
            { "status_breathing_done", "已补偿呼吸效应：首尾尺度变化 {0:+0.00;-0.00;0.00}%，参考第 {1} 帧" },
            { "status_similarity_done", "已完成全局缩放/旋转/平移配准" },
            { "status_grid_done", "已完成网格配准（未确认呼吸效应）" },
            { "status_registration_skipped", "未执行配准" },

            { "menu_file", "文件" },
            { "action_open_folder", "打开文件夹" },
            { "action_open_video", "打开视频" },
            { "action_save", "保存" },
            { "menu_save_stack", "保存堆栈" },
            { "menu_registered_stack", "已配准堆栈" },
            { "action_save_folder", "保存为文件夹" },
            { "action_save_gif", "保存为 GIF" },
            { "menu_input_stack", "输入堆栈" },
            { "action_clear_stack", "清空堆栈" },
            { "action_exit", "退出" },
            { "menu_edit", "编辑" },
            { "menu_rotate", "旋转" },
            { "action_rotate_90_cw", "顺时针 90°" },
            { "action_rotate_90_ccw", "逆时针 90°" },
            { "action_rotate_180", "180°" },
            { "menu_flip", "翻转" },
            { "action_flip_h", "水平翻转" },
            { "action_flip_v", "垂直翻转" },
            { "action_resize", "调整大小" },
            { "action_add_label", "添加标签" },
            { "menu_del_label", "删除标签" },
            { "action_del_reg_label", "删除已配准堆栈标签" },
            { "action_del_input_label", "删除输入堆栈标签" },
            { "menu_tools", "工具" },
            { "action_batch_process", "批处理" },
            { "menu_settings", "设置" },
            { "menu_language", "语言" },
            { "action_lang_en", "English" },
            { "action_lang_zh", "简体中文" },
            { "action_gpu_settings", "计算设备选择" },
            { "action_thread_settings", "资源设置..." },
            { "action_env_info", "环境信息" },
            { "action_contact", "联系我们" },
            { "menu_help", "帮助" },
            { "group_fusion", "融合算法" },
            { "radio_pmax", "PMax" },
            { "radio_dmap", "深度图融合" },
            { "btn_reset", "重置默认" },
            { "btn_render", "▶ 开始渲染" },
            { "label_source_images", "源图像: {0}" },
            { "btn_order_forward", "顺序处理" },
            { "btn_order_reverse", "反序处理" },
            { "tip_source_order", "点击切换文件名正序或反序。照片列表与实际处理顺序一致，只允许这两种顺序。" },
            { "batch_title", "批处理" },
            { "batch_source_folder", "源文件夹:" },
            { "batch_group_size", "每组图片数:" },
            { "batch_mode", "融合模式:" },
            { "batch_output_format", "保存类型:" },
            { "batch_output_folder", "保存位置:" },
            { "batch_browse", "浏览..." },
            { "batch_run", "开始批处理" },
            { "batch_hint", "按文件名顺序连续分组，每组用所选模式合成一次；计算设备、线程数、CMOS 修正、自动裁剪沿用主界面设置。输出命名: 文件夹名_batch_g组号。末组不足且仅剩 1 张时并入上一组。" },
            { "batch_progress_fmt", "组 {0}/{1}: {2}" },
            { "batch_done_fmt", "批处理完成: {1} 组中 {0} 组成功。" },
            { "batch_cancelled", "批处理已取消（已保留完成的组）。" },
            { "batch_failed_item", "组 {0}: {1}" },
            { "batch_need_folder", "请选择源文件夹。" },
            { "batch_too_few", "源文件夹中的图片不足以分组（每组至少 2 张）。" },
            { "batch_output_created", "已创建输出文件夹。" },
            { "status_track_features", "追踪全局特征与尺度证据" },
            { "label_zoom", "缩放 {0}" },
            { "status_table_chain", "估计相似参数表" },
            { "status_tiled_fusion", "分块合成" },
            { "status_exposure_check", "检查曝光一致性" },
            { "status_background", "平滑背景过渡" },
            { "status_exposure_correct", "校正异常曝光" },
            { "status_table_refine", "相似参数表平滑精修…" },
            { "label_output", "输出: {0}" },
            { "label_align_auto", "自动配准：平滑几何模型 + 参考帧局部对齐 + SIFT 锚点链 + LWM 局部加权仿射精修" },
            { "check_gpu_accel", "GPU 加速" },
            { "check_gpu_accel_tip", "使用设置中选择的显卡加速 PMax、DMap；所选显卡不可用时使用 CPU。" },
            { "status_loaded_fmt", "已加载: {0} ({1:F1} MB/张)" },
            { "status_res_fmt", "分辨率: {0}" },
            { "status_gpu_fmt", "计算设备: {0}" },
            { "status_ram_fmt", "内存: {0:F1} GB / {1:F0} GB" },
            { "source_title", " 源图像堆栈" },
            { "result_title", " 输出" },
            { "drag_hint", "拖拽图像到此处添加源文件\n或使用文件菜单" },
            { "result_hint", "结果将显示在这里" },
            { "msg_error", "错误" },
            { "msg_warning", "警告" },
            { "msg_need_images", "请先加载至少两帧图像。" },
            { "save_title", "保存融合结果" },
            { "msg_render_done", "渲染完成" },
            { "msg_no_stack", "未加载图像" },
            { "about_text", "JallaRex Stacker Free 1.0（简称：堆堆乐，免费堆叠软件）\n示例影像器材厂出品\nJallaRex 与 叠叠乐 为示例影像器材厂注册商标\n仅使用Openfocus UI，独立开发算法完成。" },
            { "contact_text", "邮箱: support@jallarex.example\n网站: www.jallarex.example" },
            { "env_fmt", "引擎版本: {0}\n设备: {1}\n显存: {2:F1} GB\n运行时: .NET Framework 4.8" },
            { "msg_cancelled", "已取消" },
            { "msg_cancelling", "正在取消，请稍候…" },
            { "status_closing", "正在停止计算并释放资源，请稍候…" },
            { "timing_separate", "（配准 {0:F1} 秒；融合及后处理 {1:F1} 秒）" },
            { "timing_combined", "（配准估计 {0:F1} 秒；对齐、融合及后处理 {1:F1} 秒）" },
            { "timing_total", "总耗时 {0:F1} 秒（含预览和保存步骤）" },
            { "msg_no_result", "尚无融合结果" },
            { "sensor_group", "CMOS 修正" },
            { "sensor_detect", "自动检测脏点并修正" },
            { "sensor_detecting", "检测中..." },
            { "sensor_none", "无脏点" },
            { "sensor_count_fmt", "{0} 脏点(黄) / {1} 噪点(红)" },
        };

        /// <summary>
        /// English table with the same keys. A key missing here is not looked up in the Chinese
        /// table; Translate returns the key itself. Placeholder order can differ per language:
        /// batch_done_fmt puts {1} before {0} in Chinese and {0} before {1} in English, so callers
        /// pass arguments in one fixed order and each template places them. RefreshCaptions
        /// compares control text with these values character for character, so leading spaces such
        /// as the one in source_title are part of the match.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "app_title", "JallaRex Stacker Free" },
            { "gpu_mode_settings", "Performance mode…" },
            { "gpu_mode_friendly_description", "Considerate mode — Reduces sustained GPU load to keep video playback and everyday work responsive. Stacking takes longer." },
            { "gpu_mode_full_description", "Full speed (default) — Prioritizes stacking speed. High GPU usage may affect video playback and the responsiveness of other applications." },
            { "gpu_mode_hint", "Both modes use the same photos, resolution and stacking algorithms. Applies to subsequent jobs and is remembered after restart." },
            { "action_raw_conversion", "RAW conversion…" },
            { "action_about", "About JallaRex Stacker Free" },
            { "action_ad_diagnostics", "Startup ad diagnostics…" },
            { "action_check_updates", "Check for Updates" },
            { "about_title", "About" },
            { "thread_count", "Threads:" },
            { "btn_open_output_folder", "Open folder" },
            { "btn_calibrate", "Draw a scale" },
            { "msg_calibrator_missing", "Calibration tool not found. Please use the complete release package including its ScaleBar folder." },
            { "image_settings", "Image settings…" },
            { "image_output_format", "Default output format" },
            { "image_tiff16", "TIFF (16-bit)" },
            { "image_settings_hint", "Used for automatic saves and the default batch format.\nPNG: 8-bit lossless; JPG: 8-bit, quality 100; TIFF: 16-bit per channel, lossless.\n16-bit TIFF sources use high-precision stacking with an 8-bit preview. A higher output depth cannot restore missing source detail.\nTIFF inputs must be single-page RGB or grayscale without alpha. Use one bit depth and color profile per stack." },
            { "image_operation_failed", "Could not read or save the image. Check the file, path and available space." },
            { "interface_colors", "Interface colors" },
            { "theme_light", "Light" },
            { "theme_dark", "Dark" },
            { "cache_settings", "Cache directory…" },
            { "cache_location", "Cache directory" },
            { "cache_browse", "Browse…" },
            { "cache_hint", "Prefer an SSD, ideally the same physical SSD as the source images, with plenty of free space.\nThis location is used for disk caches in subsequent renders." },
            { "cache_free", "Available: {0:F1} GB" },
            { "cache_unavailable", "Directory unavailable or free space unknown" },
            { "cache_path_long", "Cache directory path is too long. Choose a shorter path." },
            { "cache_default", "Use system temp" },
            { "settings_apply", "OK" },
            { "settings_cancel", "Cancel" },
            { "manual_dust", "Add dust manually" },
            { "manual_dust_count", "Manual {0} / Dust {1} / Hot pixels {2}" },
            { "manual_dust_paused", "Manual {0} (correction disabled)" },
            { "manual_dust_tip", "Drag a circle on the source image. Select a manual spot and press Del to delete. Enable Auto Detect and Correct Dust to apply manual spots too; when disabled, original images are used. Click this button again to exit." },
            { "manual_dust_invalid", "Invalid manual dust selection. Please draw it again." },
            { "action_delete_source", "Delete" },
            { "action_delete_all_sources", "Delete all" },
            { "check_auto_crop", "Auto crop edges" },
            { "status_auto_crop", "Cropping stretched edges" },
            { "tip_auto_crop", "Keep the common valid rectangle of all registered frames and remove stretched edge strips. Uncheck to keep the full canvas." },
            { "action_delete_output", "Delete" },
            { "status_output_size", "Output size {0} × {1}" },
            { "msg_auto_save_failed", "Automatic saving failed. The preview is retained; right-click to save it elsewhere." },
            { "tip_sequence_warning", "Source image creation times are irregular; the images may not belong to the same sequence." },
            { "msg_device_busy", "Cannot switch devices while rendering." },
            { "device_backend_hint", "CUDA-capable adapters are listed only as CUDA; other available GPUs use OpenCL.\nCPU processing is also available." },
            { "check_fast_pmax", "Fast stacking" },
            { "tip_fast_pmax", "Fast mode uses faster registration and fusion while retaining full image dimensions. Normal mode uses a more extensive analysis pipeline." },
            { "status_fast_done", "Fast fusion completed" },
            { "status_skipped_results", "Excluded {0} previous fusion results" },
            { "status_registration_reused", "Reused aligned stack" },
            { "status_aligning", "Aligning..." },
            { "status_stacking", "Stacking..." },
            { "status_check_breathing", "Checking focus breathing and estimating registration…" },
            { "status_breathing_done", "Focus breathing compensated: first-to-last scale {0:+0.00;-0.00;0.00}%, reference frame {1}" },
            { "status_similarity_done", "Global scale/rotation/translation registration completed" },
            { "status_grid_done", "Grid registration completed (focus breathing unconfirmed)" },
            { "status_registration_skipped", "Registration was skipped" },

            { "menu_file", "File" },
            { "action_open_folder", "Open Folder" },
            { "action_open_video", "Open Video" },
            { "action_save", "Save" },
            { "menu_save_stack", "Save Stack" },
            { "menu_registered_stack", "Registered Stack" },
            { "action_save_folder", "Save as Folder" },
            { "action_save_gif", "Save as GIF" },
            { "menu_input_stack", "Input Stack" },
            { "action_clear_stack", "Clear Stack" },
            { "action_exit", "Exit" },
            { "menu_edit", "Edit" },
            { "menu_rotate", "Rotate" },
            { "action_rotate_90_cw", "90° CW" },
            { "action_rotate_90_ccw", "90° CCW" },
            { "action_rotate_180", "180°" },
            { "menu_flip", "Flip" },
            { "action_flip_h", "Flip Horizontal" },
            { "action_flip_v", "Flip Vertical" },
            { "action_resize", "Resize" },
            { "action_add_label", "Add Label" },
            { "menu_del_label", "Delete Label" },
            { "action_del_reg_label", "Delete Registered Stack Label" },
            { "action_del_input_label", "Delete Input Stack Label" },
            { "menu_tools", "Tools" },
            { "action_batch_process", "Batch Process" },
            { "menu_settings", "Settings" },
            { "menu_language", "Language" },
            { "action_lang_en", "English" },
            { "action_lang_zh", "简体中文" },
            { "action_gpu_settings", "Compute Device" },
            { "action_thread_settings", "Resource Settings..." },
            { "action_env_info", "Environment Info" },
            { "action_contact", "Contact Us" },
            { "menu_help", "Help" },
            { "group_fusion", "Fusion Method" },
            { "radio_pmax", "PMax" },
            { "radio_dmap", "Depth Map" },
            { "btn_reset", "Reset Default" },
            { "btn_render", "▶ Start Render" },
            { "label_source_images", "Source Images: {0}" },
            { "btn_order_forward", "Order: Forward" },
            { "btn_order_reverse", "Order: Reverse" },
            { "tip_source_order", "Click to switch between filename order and reverse order." },
            { "batch_title", "Batch Processing" },
            { "batch_source_folder", "Source folder:" },
            { "batch_group_size", "Images per group:" },
            { "batch_mode", "Fusion mode:" },
            { "batch_output_format", "Save as:" },
            { "batch_output_folder", "Save to:" },
            { "batch_browse", "Browse..." },
            { "batch_run", "Start Batch" },
            { "batch_hint", "Files are grouped consecutively by name and each group is fused once with the mode above; device, threads, sensor dust and auto crop follow the main window. Output name: foldername_batch_gNNN. A trailing single frame joins the previous group." },
            { "batch_progress_fmt", "Group {0}/{1}: {2}" },
            { "batch_done_fmt", "Batch finished: {0} of {1} groups succeeded." },
            { "batch_cancelled", "Batch cancelled (completed groups were kept)." },
            { "batch_failed_item", "Group {0}: {1}" },
            { "batch_need_folder", "Choose a source folder first." },
            { "batch_too_few", "Not enough images in the source folder (2 per group minimum)." },
            { "batch_output_created", "Output folder created." },
            { "status_track_features", "Tracking global features" },
            { "label_zoom", "Zoom {0}" },
            { "status_table_chain", "Estimating similarity table" },
            { "status_tiled_fusion", "Tiled fusion" },
            { "status_exposure_check", "Checking exposure consistency" },
            { "status_background", "Smoothing background transitions" },
            { "status_exposure_correct", "Correcting exposure" },
            { "status_table_refine", "Smoothing similarity table…" },
            { "label_output", "Output: {0}" },
            { "label_align_auto", "Auto registration: smooth geometric model + SIFT anchor chain + LWM refinement" },
            { "check_gpu_accel", "GPU Acceleration" },
            { "check_gpu_accel_tip", "Accelerate PMax/DMap with the selected GPU; falls back to CPU." },
            { "status_loaded_fmt", "Loaded: {0} ({1:F1} MB/img)" },
            { "status_res_fmt", "Resolution: {0}" },
            { "status_gpu_fmt", "Device: {0}" },
            { "status_ram_fmt", "RAM: {0:F1} GB / {1:F0} GB" },
            { "source_title", " Source Stack" },
            { "result_title", " Output" },
            { "drag_hint", "Drag images here to add source files\nor use the File menu" },
            { "result_hint", "Result will appear here" },
            { "msg_error", "Error" },
            { "msg_warning", "Warning" },
            { "msg_need_images", "Load at least two frames first." },
            { "save_title", "Save Fusion Result" },
            { "msg_render_done", "Render complete" },
            { "msg_no_stack", "No stack loaded" },
            { "about_text", "JallaRex Stacker Free 1.0\nJallaRex independently developed the algorithms; only the OpenFocus UI was used." },
            { "contact_text", "Email:support@jallarex.example\nWebsite:www.jallarex.example" },
            { "env_fmt", "Engine: {0}\nDevice: {1}\nVRAM: {2:F1} GB\nRuntime: .NET Framework 4.8" },
            { "msg_cancelled", "Cancelled" },
            { "msg_cancelling", "Cancelling, please wait…" },
            { "status_closing", "Stopping computation and releasing resources, please wait…" },
            { "timing_separate", "(alignment {0:F1}s; fusion and postprocessing {1:F1}s)" },
            { "timing_combined", "(alignment estimation {0:F1}s; warp, fusion and postprocessing {1:F1}s)" },
            { "timing_total", "Total {0:F1}s (including preview and save steps)" },
            { "msg_no_result", "No fusion result yet" },
            { "sensor_group", "CMOS Correction" },
            { "sensor_detect", "Auto Detect and Correct Dust" },
            { "sensor_detecting", "Detecting..." },
            { "sensor_none", "No dust" },
            { "sensor_count_fmt", "{0} dust (yellow) / {1} hot pixels (red)" },
        };

        /// <summary>
        /// Returns the active table's text for key, or the key unchanged when it is absent, so a
        /// missing entry shows up as its identifier instead of failing.
        /// </summary>
        public static string Translate(string key)
        {
            string v;
            // Only the exact, case-sensitive string "en" selects English; "EN", null or any other
            // value selects Chinese. With Lang = "en", Translate("menu_file") gives "File" and
            // Translate("no_such_key") gives "no_such_key". A null key makes TryGetValue throw
            // ArgumentNullException.
            return (Lang == "en" ? En : Zh).TryGetValue(key, out v) ? v : key;
        }

        /// <summary>
        /// Looks the template up with Translate and fills its format items from args. With Lang =
        /// "en", TranslateFormat("status_ram_fmt", 3.456, 16.0) gives "RAM: 3.5 GB / 16 GB",
        /// because F1 rounds to one decimal and F0 to none. Surplus arguments are ignored by
        /// string.Format.
        /// </summary>
        public static string TranslateFormat(string key, params object[] args)
        {
            // If the template needs more arguments than were passed, for example batch_done_fmt
            // with only one, string.Format throws FormatException. The catch-all then returns the
            // unfilled template, so the braces appear on screen instead of an exception
            // propagating. Translate runs a second time on that path. An unknown key contains no
            // braces, so its name comes back unchanged.
            try { return string.Format(Translate(key), args); }
            catch { return Translate(key); }
        }

        // Replace captions of an existing form's controls with freshly localized text.
        // Strings without format holes are matched against the previous language's table.
        public static void RefreshCaptions(Control root, string previousLanguage)
        {
            // Build a (previous-language string -> current string) map from string keys.
            var prev = previousLanguage == "en" ? En : Zh;
            // Keys are previous-language strings and values are current-language strings.
            // Translate reads Lang, so the caller must already have set Lang to the new language.
            // If Lang still equals previousLanguage, every string maps to itself and nothing
            // visible changes.
            var map = new Dictionary<string, string>();
            // Templated values are excluded because a control showing formatted text such as "Zoom
            // 2x" can never equal the raw template "Zoom {0}". Such captions have to be rebuilt
            // with TranslateFormat by whatever produced them.
            foreach (var kv in prev)
            {
                // Skip templated keys (with format holes) to avoid mangling composed caption strings.
                if (kv.Value.Contains("{0")) continue;
                // The indexer is used instead of Add, so several keys sharing one
                // previous-language string do not throw; for example, "Delete" is shared by
                // action_delete_source and action_delete_output. The entry enumerated last decides
                // the replacement, which makes no difference when the translations agree, as they
                // do for "Delete".
                map[kv.Value] = Translate(kv.Key);
            }
            // Hands the finished map to the recursive walk; root may be a whole form or any single
            // control subtree.
            RefreshCaptions(root, map);
        }

        /// <summary>
        /// Depth-first walk: first the control's own caption, then its items if it is a ToolStrip,
        /// then its context menu, then each child control recursively. Matching is exact on the
        /// whole string, so partly edited or composed captions stay as they are.
        /// </summary>
        private static void RefreshCaptions(Control root, Dictionary<string, string> replacements)
        {
            // Only labels, buttons (ButtonBase covers Button, CheckBox and RadioButton), group
            // boxes and forms have Text replaced. A TextBox, ComboBox or any other control keeps
            // its text even if it happens to equal a table value.
            if (root is Label || root is ButtonBase || root is GroupBox || root is Form)
            {
                // Text with no entry in the map, including empty text, is left untouched.
                if (replacements.TryGetValue(root.Text, out string r))
                    root.Text = r;
            }
            // MenuStrip and StatusStrip derive from ToolStrip. Their items are not in Controls, so
            // the Controls loop would skip them and they need this separate pass.
            if (root is ToolStrip strip) RefreshItems(strip.Items, replacements);
            // A context menu hangs off a property, not off Controls, so the child loop never
            // reaches it. A menu shared by several controls is visited once per owner. After the
            // first pass its captions are in the new language and normally no longer match any map
            // key.
            if (root.ContextMenuStrip != null) RefreshItems(root.ContextMenuStrip.Items, replacements);
            foreach (Control c in root.Controls)
                RefreshCaptions(c, replacements);
            // Queues a repaint of every control visited, whether or not its text changed, so the
            // new captions appear without waiting for another paint trigger.
            root.Invalidate();
        }

        /// <summary>
        /// Walks one ToolStrip item collection and recurses into nested drop-downs, so submenus at
        /// any depth get relabeled with the same map.
        /// </summary>
        private static void RefreshItems(ToolStripItemCollection items, Dictionary<string, string> replacements)
        {
            foreach (ToolStripItem item in items)
            {
                // Status-bar labels are skipped even on an exact match. Every other item type,
                // including menu items and drop-down buttons, is relabeled when its text matches.
                // Separators have empty text and never match.
                if (!(item is ToolStripStatusLabel) && replacements.TryGetValue(item.Text, out string r))
                    item.Text = r;
                // ToolStripMenuItem, ToolStripDropDownButton and ToolStripSplitButton derive from
                // ToolStripDropDownItem, and their DropDownItems hold the submenu. The parent's
                // own text has already been handled above before its children are visited.
                if (item is ToolStripDropDownItem dd)
                    RefreshItems(dd.DropDownItems, replacements);
            }
        }
    }
}
