/*
 * Holds every user-interface string in a Chinese table and an English table and chooses between
 * them with the shared Lang field, which is set from the OS UI culture when the class is first
 * used. Translate and FormatTranslated look a key up in whichever table Lang selects each time
 * they are called. RefreshCaptions re-captions a WinForms control tree that already exists. It
 * matches each control's displayed text against the previous language's table and replaces it with
 * the current language's text. The caller must therefore change Lang first and then pass the old
 * value, because the replacement texts are fetched through Translate under the new Lang.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace LANVETIA.App
{
    /// <summary>
    /// Static string tables plus lookup and re-captioning helpers. Lang is the only mutable state,
    /// and every other member reads it on each call.
    /// </summary>
    static class Locales
    {
        /// <summary>
        /// Any UI culture whose two-letter code is not "zh" starts in English. For example,
        /// Japanese or German both give "en". Lang is public and writable, so code elsewhere can
        /// switch the language at run time. Comparisons against it elsewhere in this class are
        /// exact and case-sensitive.
        /// </summary>
        public static string Lang = (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="zh")? "zh":"en";

        /// <summary>
        /// The collection initializer calls Add for each pair, so a key listed twice throws when
        /// the class is first touched and the type fails to initialize. Values with {0}, {1:F1} and
        /// similar markers are composite format strings meant for FormatTranslated. Their indices
        /// must match the arguments callers pass. batch_done_fmt here places {1} before {0}, so the
        /// sentence reads the total first while the argument order stays the same as in the other
        /// table. An embedded "\n" becomes a line break in the displayed text.
        /// </summary>
        static readonly Dictionary<string,string> Zh = new Dictionary<string,string>{
            {"auto_retouch","自动精修"}, {"auto_retouch_standalone","自动精修（独立功能）…"}, {"retouch","精修"}, {"retouch_undo","↶ 撤回"}, {"retouch_retry","重试保存"},
            {"retouch_radius","半径"}, {"retouch_feather","羽化"}, {"retouch_source","来源"}, {"retouch_frames","单张素材"}, {"retouch_results","合成结果"}, {"retouch_choose_result","选择作为精修来源的合成结果"},
            {"retouch_format","精修格式"}, {"retouch_png","PNG（8位无损）"}, {"retouch_jpg","JPG（8位，质量100）"},
            {"retouch_format_tip","用于精修的自动保存，独立于合成格式。TIFF保留16位精度；PNG为8位无损；JPG为8位有损。更换格式后，下一次保存生成新的文件。"},
            {"retouch_remaining","距自动保存还剩 {0} 次"},
            {"retouch_tip","来源会按当前结果自动对齐。用下方滑块选素材，或按文件名选合成结果。右侧悬停预览，点击或拖动涂抹；中键平移，滚轮同步缩放。Ctrl+Z 撤回，Esc 取消当前笔画。"},
            {"retouch_actual_size","按原始像素 1:1 显示左右图像，并保持当前对照位置。"},
            {"retouch_count_tip","一次点击或完整拖动算一步。撤回恢复次数；满10步按精修格式自动保存，清空本轮撤回记录并重新计数。切换结果、重新合成或关闭程序前会保存未满10步的修改。"},
            {"retouch_radius_tip","半径范围 1–300 个原始图像像素；缩放视图不会改变实际笔刷大小。"},
            {"retouch_feather_tip","范围 0–50%。0%为硬边，50%在笔刷外半径的一半范围内柔和过渡；预览与实际涂抹一致。"},
            {"retouch_loading","正在加载精修源…"}, {"retouch_source_failed","精修源加载失败，请重新选择"},
            {"retouch_alignment_missing","此结果没有可用的配准关系，请重新合成后再精修。"},
            {"retouch_source_unrelated","此来源与当前结果没有共同的配准素材，请选择同组素材或同组素材生成的结果。"},
            {"retouch_source_changed","原始素材已更改或无法读取，请重新合成后再使用该素材精修。"},
            {"retouch_error","精修操作未能完成，当前修改已保留。"},
            {"retouch_saved","精修已保存，本轮撤回记录已清空：{0}"}, {"retouch_save_failed","精修保存失败，当前修改和撤回记录已保留。请检查可用空间和路径后重试，或撤回。"},
            {"app_title","JallaRex Stacker （堆堆乐） 免费景深合成软件 1.1"},
            {"gpu_mode_settings","性能模式…"},
            {"gpu_mode_friendly_description","礼让模式 — 降低 GPU 连续负载，兼顾视频播放和日常操作，合成速度会有所下降。"},
            {"gpu_mode_full_description","全速模式（默认）— 优先提高合成速度，GPU 占用较高，可能影响视频播放和其他程序的流畅度。"},
            {"gpu_mode_hint","两种模式使用相同的照片、分辨率和合成算法。设置用于后续任务，并在下次启动时保留。"},
            {"action_raw_conversion","RAW格式转换…"},
            {"action_about","关于 JallaRex Stacker Free"},
            {"action_ad_diagnostics","启动广告诊断…"},
            {"action_check_updates","检查更新"},
            {"about_title","关于"},
            {"thread_count","线程数:"},
            {"btn_open_output_folder","打开文件夹"},
            {"btn_calibrate","画比例尺"},
            {"msg_calibrator_missing","未找到定标程序，请使用包含 ScaleBar 文件夹的完整发布包。"},
            {"image_settings","图像设置…"},
            {"image_output_format","默认输出格式"},
            {"image_tiff16","TIFF（16位）"},
            {"image_settings_hint","用于后续合成的自动保存和批处理默认格式。\nPNG：8位无损；JPG：8位，质量100；TIFF：每通道16位无损。\n16位TIFF以高精度合成，预览显示为8位。提高输出位深不会恢复原图中不存在的细节。\nTIFF输入需为单页RGB或灰度图，不含透明通道；同组图片需使用相同位深和色彩配置。"},
            {"image_operation_failed","图像读取或保存失败，请检查文件、路径和可用空间。"},
            {"interface_colors","设置界面颜色"},
            {"quality_chroma","普通深度图融合降低色噪"},
            {"quality_edges","普通 PMax 边缘光晕修正（实验）"},
            {"theme_light","浅色"},
            {"theme_dark","深色"},
            {"cache_settings","缓存目录设置…"},
            {"cache_location","缓存目录"},
            {"cache_browse","选择…"},
            {"cache_hint","SSD 优先，尽量和图片放在同一个物理固态硬盘上，并确保有充足的剩余空间。\n设置将用于后续合成的磁盘缓存。"},
            {"cache_free","剩余可用：{0:F1} GB"},
            {"cache_unavailable","目录不可用或无法读取剩余空间"},
            {"cache_path_long","缓存目录路径过长，请选择层级较少的目录。"},
            {"cache_default","使用系统临时目录"},
            {"settings_apply","确定"},
            {"settings_cancel","取消"},
            {"manual_dust","手动添加脏点"},
            {"manual_dust_count","手动 {0} / 自动脏点 {1} / 噪点 {2}"},
            {"manual_dust_paused","手动 {0}（未启用修正）"},
            {"manual_dust_tip","在左侧原图上拖动圈出脏点。选中手动添加的脏点，按 Del 键可删除。勾选“自动检测脏点并修正”后，手动圈选才参与修正；取消勾选时直接使用原图。再次点击按钮退出圈选。"},
            {"manual_dust_invalid","手动脏点范围无效，请重新圈选。"},
            {"action_delete_source","删除"},
            {"action_delete_all_sources","删除全部"},
            {"check_auto_crop","自动裁剪边缘"},
            {"status_auto_crop","正在裁剪拉伸边缘"},
            {"tip_auto_crop","根据配准变换保留全部图像共同有效的矩形区域，去掉四周拉伸条纹；取消勾选保留完整画幅。"},
            {"action_delete_output","删除"},
            {"status_output_size","输出尺寸 {0} × {1}"},
            {"msg_auto_save_failed","自动保存失败，结果仍在预览中，可右键另存。"},
            {"tip_sequence_warning","源图像生成时间不规则，可能不是同一序列"},
            {"msg_device_busy","正在合成，暂时无法切换计算设备。"},
            {"device_backend_hint","支持 CUDA 的显卡仅列出 CUDA；其余可用显卡列出 OpenCL。\n也可以选择 CPU 完成合成。"},
            {"check_fast_pmax","快速合成"},
            {"tip_fast_pmax","快速模式采用较快的配准与融合流程，保留完整图像分辨率；普通模式使用更完整的分析流程。"},
            {"status_fast_done","快速合成完成"},
            {"status_skipped_results","已排除 {0} 张历史合成结果"},
            {"status_registration_reused","已复用配准结果"},
            {"status_aligning","对齐中"},
            {"status_stacking","融合中"},
            {"status_check_breathing","正在检测呼吸效应并估计配准参数…"},
            {"status_breathing_done","已补偿呼吸效应：首尾尺度变化 {0:+0.00;-0.00;0.00}%，参考第 {1} 帧"},
            {"status_similarity_done","已完成全局缩放/旋转/平移配准"},
            {"status_tracks_done","已完成跨帧特征点配准"},
            {"status_grid_done","已完成网格配准（未确认呼吸效应）"},
            {"status_registration_skipped","未执行配准"},
            {"menu_file","文件"}, {"action_open_folder","打开文件夹"}, {"action_open_video","打开视频"}, {"action_save","保存"}, {"menu_save_stack","保存堆栈"},
            {"menu_registered_stack","已配准堆栈"}, {"action_save_folder","保存为文件夹"}, {"action_save_gif","保存为 GIF"},
            {"menu_input_stack","输入堆栈"}, {"action_clear_stack","清空堆栈"}, {"action_exit","退出"},
            {"menu_edit","编辑"}, {"menu_rotate","旋转"}, {"action_rotate_90_cw","顺时针 90°"}, {"action_rotate_90_ccw","逆时针 90°"},
            {"action_rotate_180","180°"}, {"menu_flip","翻转"}, {"action_flip_h","水平翻转"}, {"action_flip_v","垂直翻转"},
            {"action_resize","调整大小"}, {"action_add_label","添加标签"}, {"menu_del_label","删除标签"}, {"action_del_reg_label","删除已配准堆栈标签"}, {"action_del_input_label","删除输入堆栈标签"},
            {"menu_tools","工具"}, {"action_batch_process","批处理"},
            {"menu_settings","设置"}, {"menu_language","语言"}, {"action_lang_en","English"}, {"action_lang_zh","简体中文"},
            {"action_gpu_settings","计算设备选择"}, {"action_thread_settings","资源设置..."}, {"action_env_info","环境信息"}, {"action_contact","联系我们"},
            {"menu_help","帮助"},
            {"group_fusion","融合算法"}, {"radio_pmax","PMax"}, {"radio_dmap","深度图融合"},
            {"btn_reset","重置默认"}, {"btn_render","▶ 开始渲染"},
            {"label_source_images","源图像: {0}"},
            {"btn_order_forward","顺序处理"}, {"btn_order_reverse","反序处理"}, {"tip_source_order","点击切换文件名正序或反序。照片列表与实际处理顺序一致，只允许这两种顺序。"},
            {"batch_title","批处理"},
            {"batch_source_folder","源文件夹:"}, {"batch_group_size","每组图片数:"}, {"batch_mode","融合模式:"},
            {"batch_output_format","保存类型:"}, {"batch_output_folder","保存位置:"}, {"batch_browse","浏览..."}, {"batch_run","开始批处理"},
            {"batch_hint","按文件名顺序连续分组，每组用所选模式合成一次；计算设备、线程数、CMOS 修正、自动裁剪沿用主界面设置。输出命名: 文件夹名_batch_g组号。末组不足且仅剩 1 张时并入上一组。"},
            {"batch_progress_fmt","组 {0}/{1}: {2}"},
            {"batch_done_fmt","批处理完成: {1} 组中 {0} 组成功。"},
            {"batch_cancelled","批处理已取消（已保留完成的组）。"},
            {"batch_failed_item","组 {0}: {1}"},
            {"batch_need_folder","请选择源文件夹。"},
            {"batch_too_few","源文件夹中的图片不足以分组（每组至少 2 张）。"},
            {"batch_output_created","已创建输出文件夹。"},
            {"status_track_features","追踪全局特征与尺度证据"},
            {"label_zoom","缩放 {0}"},
            {"status_table_chain","估计相似参数表"},
            {"status_tiled_fusion","分块合成"},
            {"status_exposure_check","检查曝光一致性"},
            {"status_background","平滑背景过渡"},
            {"status_exposure_correct","校正异常曝光"},
            {"status_table_refine","相似参数表平滑精修…"},
            {"label_output","输出: {0}"},
            {"label_align_auto","自动配准：平滑几何模型 + 参考帧局部对齐 + SIFT 锚点链 + LWM 局部加权仿射精修"},
            {"check_gpu_accel","GPU 加速"},
            {"check_gpu_accel_tip","使用设置中选择的显卡加速 PMax、DMap；所选显卡不可用时使用 CPU。"},
            {"status_loaded_fmt","已加载: {0} ({1:F1} MB/张)"},
            {"status_res_fmt","分辨率: {0}"},
            {"status_gpu_fmt","计算设备: {0}"},
            {"status_ram_fmt","内存: {0:F1} GB / {1:F0} GB"},
            {"source_title"," 源图像堆栈"},
            {"result_title"," 输出"},
            {"drag_hint","拖拽图像到此处添加源文件\n或使用文件菜单"},
            {"result_hint","结果将显示在这里"},
            {"msg_error","错误"}, {"msg_warning","警告"},
            {"msg_need_images","请先加载至少两帧图像。"},
            {"save_title","保存融合结果"},
            {"msg_render_done","渲染完成"},
            {"msg_no_stack","未加载图像"},
            {"about_text","JallaRex Stacker Free 1.1（简称：堆堆乐，免费堆叠软件）\n示例影像工作室出品\nJallaRex 与 叠叠乐 为示例影像工作室注册商标\n仅使用Openfocus UI，独立开发算法完成。"},
            {"contact_text","邮箱: support@stacker.example\n网站: www.stacker.example"},
            {"env_fmt","引擎版本: {0}\n设备: {1}\n显存: {2:F1} GB\n运行时: .NET Framework 4.8"},
            {"msg_cancelled","已取消"},
            {"msg_cancelling","正在取消，请稍候…"},
            {"status_closing","正在停止计算并释放资源，请稍候…"},
            {"timing_separate","（配准 {0:F1} 秒；融合及后处理 {1:F1} 秒）"},
            {"timing_combined","（配准估计 {0:F1} 秒；对齐、融合及后处理 {1:F1} 秒）"},
            {"timing_total","总耗时 {0:F1} 秒（含预览和保存步骤）"},
            {"msg_no_result","尚无融合结果"},
            {"sensor_group","CMOS 修正"},
            {"sensor_detect","自动检测脏点并修正"},
            {"sensor_detecting","检测中..."},
            {"sensor_none","无脏点"},
            {"sensor_count_fmt","{0} 脏点(黄) / {1} 噪点(红)"},
        };

        /// <summary>
        /// Keys mirror the other table, so lookup is by key alone. Some values are identical in
        /// both tables, such as "English", "PMax" and "180°". During RefreshCaptions those simply
        /// map to themselves. The custom format "{0:+0.00;-0.00;0.00}" uses separate positive,
        /// negative and zero sections: 1.234 gives "+1.23", -0.5 gives "-0.50" and 0 gives "0.00".
        /// </summary>
        static readonly Dictionary<string,string> En = new Dictionary<string,string>{
            {"auto_retouch","Auto retouch"}, {"auto_retouch_standalone","Standalone auto retouch…"}, {"retouch","Retouch"}, {"retouch_undo","↶ Undo"}, {"retouch_retry","Retry save"},
            {"retouch_radius","Radius"}, {"retouch_feather","Feather"}, {"retouch_source","Source"}, {"retouch_frames","Source frames"}, {"retouch_results","Stacked results"}, {"retouch_choose_result","Choose a stacked result as the retouch source"}, {"retouch_format","Retouch format"}, {"retouch_png","PNG (8-bit lossless)"}, {"retouch_jpg","JPG (8-bit, quality 100)"}, {"retouch_format_tip","Automatic retouch saves use this format, independently of stacking. TIFF preserves 16-bit precision; PNG is 8-bit lossless; JPG is 8-bit lossy. Changing format creates a new file at the next save."}, {"retouch_remaining","{0} strokes until automatic save"}, {"retouch_tip","Sources align to the current result. Choose a frame with the slider or a result by filename. Hover to preview; click or drag to paint. Middle-drag pans; the wheel zooms both views. Ctrl+Z undoes; Esc cancels the stroke."}, {"retouch_actual_size","Show both images at 1:1 original pixel size, keeping the current comparison position."}, {"retouch_count_tip","Each click or complete drag counts once. Undo restores a count. After 10 strokes, save in the selected retouch format, clear this round's undo history and start at 10 again. Pending strokes are saved before switching results, rendering or closing."}, {"retouch_radius_tip","Radius: 1–300 original image pixels. Zooming does not change the actual brush size."}, {"retouch_feather_tip","Range: 0–50%. 0% is a hard edge; 50% fades across the outer half of the radius. Preview matches the applied stroke."}, {"retouch_loading","Loading retouch source…"}, {"retouch_source_failed","Could not load the source. Select it again."}, {"retouch_alignment_missing","This result has no available registration data. Stack the images again before retouching."}, {"retouch_source_unrelated","This source and the target share no registered source frame. Select a frame or result from the same source stack."}, {"retouch_source_changed","An original source has changed or cannot be read. Stack it again before using it for retouching."}, {"retouch_error","The retouch operation could not finish. Existing edits are retained."}, {"retouch_saved","Retouch saved; this round's undo history is cleared: {0}"}, {"retouch_save_failed","Could not save retouching. Edits and undo history are retained. Check free space and the destination, then retry or undo."}, {"app_title","JallaRex Stacker Free 1.1"},
            {"gpu_mode_settings","Performance mode…"},
            {"gpu_mode_friendly_description","Considerate mode — Reduces sustained GPU load to keep video playback and everyday work responsive. Stacking takes longer."},
            {"gpu_mode_full_description","Full speed (default) — Prioritizes stacking speed. High GPU usage may affect video playback and the responsiveness of other applications."},
            {"gpu_mode_hint","Both modes use the same photos, resolution and stacking algorithms. Applies to subsequent jobs and is remembered after restart."},
            {"action_raw_conversion","RAW conversion…"},
            {"action_about","About JallaRex Stacker Free"},
            {"action_ad_diagnostics","Startup ad diagnostics…"},
            {"action_check_updates","Check for Updates"},
            {"about_title","About"},
            {"thread_count","Threads:"},
            {"btn_open_output_folder","Open folder"},
            {"btn_calibrate","Draw a scale"},
            {"msg_calibrator_missing","Calibration tool not found. Please use the complete release package including its ScaleBar folder."},
            {"image_settings","Image settings…"},
            {"image_output_format","Default output format"},
            {"image_tiff16","TIFF (16-bit)"},
            {"image_settings_hint","Used for automatic saves and the default batch format.\nPNG: 8-bit lossless; JPG: 8-bit, quality 100; TIFF: 16-bit per channel, lossless.\n16-bit TIFF sources use high-precision stacking with an 8-bit preview. A higher output depth cannot restore missing source detail.\nTIFF inputs must be single-page RGB or grayscale without alpha. Use one bit depth and color profile per stack."},
            {"image_operation_failed","Could not read or save the image. Check the file, path and available space."},
            {"interface_colors","Interface colors"},
            {"quality_chroma","Reduce chroma noise in normal DMap"},
            {"quality_edges","Correct edge halos in normal PMax (experimental)"},
            {"theme_light","Light"},
            {"theme_dark","Dark"},
            {"cache_settings","Cache directory…"},
            {"cache_location","Cache directory"},
            {"cache_browse","Browse…"},
            {"cache_hint","Prefer an SSD, ideally the same physical SSD as the source images, with plenty of free space.\nThis location is used for disk caches in subsequent renders."},
            {"cache_free","Available: {0:F1} GB"},
            {"cache_unavailable","Directory unavailable or free space unknown"},
            {"cache_path_long","Cache directory path is too long. Choose a shorter path."},
            {"cache_default","Use system temp"},
            {"settings_apply","OK"},
            {"settings_cancel","Cancel"},
            {"manual_dust","Add dust manually"},
            {"manual_dust_count","Manual {0} / Dust {1} / Hot pixels {2}"},
            {"manual_dust_paused","Manual {0} (correction disabled)"},
            {"manual_dust_tip","Drag a circle on the source image. Select a manual spot and press Del to delete. Enable Auto Detect and Correct Dust to apply manual spots too; when disabled, original images are used. Click this button again to exit."},
            {"manual_dust_invalid","Invalid manual dust selection. Please draw it again."},
            {"action_delete_source","Delete"},
            {"action_delete_all_sources","Delete all"},
            {"check_auto_crop","Auto crop edges"},
            {"status_auto_crop","Cropping stretched edges"},
            {"tip_auto_crop","Keep the common valid rectangle of all registered frames and remove stretched edge strips. Uncheck to keep the full canvas."},
            {"action_delete_output","Delete"},
            {"status_output_size","Output size {0} × {1}"},
            {"msg_auto_save_failed","Automatic saving failed. The preview is retained; right-click to save it elsewhere."},
            {"tip_sequence_warning","Source image creation times are irregular; the images may not belong to the same sequence."},
            {"msg_device_busy","Cannot switch devices while rendering."},
            {"device_backend_hint","CUDA-capable adapters are listed only as CUDA; other available GPUs use OpenCL.\nCPU processing is also available."},
            {"check_fast_pmax","Fast stacking"},
            {"tip_fast_pmax","Fast mode uses faster registration and fusion while retaining full image dimensions. Normal mode uses a more extensive analysis pipeline."},
            {"status_fast_done","Fast fusion completed"},
            {"status_skipped_results","Excluded {0} previous fusion results"},
            {"status_registration_reused","Reused aligned stack"},
            {"status_aligning","Aligning..."},
            {"status_stacking","Stacking..."},
            {"status_check_breathing","Checking focus breathing and estimating registration…"},
            {"status_breathing_done","Focus breathing compensated: first-to-last scale {0:+0.00;-0.00;0.00}%, reference frame {1}"},
            {"status_similarity_done","Global scale/rotation/translation registration completed"},
            {"status_tracks_done","Registered using multi-frame point tracks"},
            {"status_grid_done","Grid registration completed (focus breathing unconfirmed)"},
            {"status_registration_skipped","Registration was skipped"},

            {"menu_file","File"}, {"action_open_folder","Open Folder"}, {"action_open_video","Open Video"}, {"action_save","Save"}, {"menu_save_stack","Save Stack"},
            {"menu_registered_stack","Registered Stack"}, {"action_save_folder","Save as Folder"}, {"action_save_gif","Save as GIF"},
            {"menu_input_stack","Input Stack"}, {"action_clear_stack","Clear Stack"}, {"action_exit","Exit"},
            {"menu_edit","Edit"}, {"menu_rotate","Rotate"}, {"action_rotate_90_cw","90° CW"}, {"action_rotate_90_ccw","90° CCW"},
            {"action_rotate_180","180°"}, {"menu_flip","Flip"}, {"action_flip_h","Flip Horizontal"}, {"action_flip_v","Flip Vertical"},
            {"action_resize","Resize"}, {"action_add_label","Add Label"}, {"menu_del_label","Delete Label"}, {"action_del_reg_label","Delete Registered Stack Label"}, {"action_del_input_label","Delete Input Stack Label"},
            {"menu_tools","Tools"}, {"action_batch_process","Batch Process"},
            {"menu_settings","Settings"}, {"menu_language","Language"}, {"action_lang_en","English"}, {"action_lang_zh","简体中文"},
            {"action_gpu_settings","Compute Device"}, {"action_thread_settings","Resource Settings..."}, {"action_env_info","Environment Info"}, {"action_contact","Contact Us"},
            {"menu_help","Help"},
            {"group_fusion","Fusion Method"}, {"radio_pmax","PMax"}, {"radio_dmap","Depth Map"},
            {"btn_reset","Reset Default"}, {"btn_render","▶ Start Render"},
            {"label_source_images","Source Images: {0}"},
            {"btn_order_forward","Order: Forward"}, {"btn_order_reverse","Order: Reverse"}, {"tip_source_order","Click to switch between filename order and reverse order."},
            {"batch_title","Batch Processing"},
            {"batch_source_folder","Source folder:"}, {"batch_group_size","Images per group:"}, {"batch_mode","Fusion mode:"},
            {"batch_output_format","Save as:"}, {"batch_output_folder","Save to:"}, {"batch_browse","Browse..."}, {"batch_run","Start Batch"},
            {"batch_hint","Files are grouped consecutively by name and each group is fused once with the mode above; device, threads, sensor dust and auto crop follow the main window. Output name: foldername_batch_gNNN. A trailing single frame joins the previous group."},
            {"batch_progress_fmt","Group {0}/{1}: {2}"},
            {"batch_done_fmt","Batch finished: {0} of {1} groups succeeded."},
            {"batch_cancelled","Batch cancelled (completed groups were kept)."},
            {"batch_failed_item","Group {0}: {1}"},
            {"batch_need_folder","Choose a source folder first."},
            {"batch_too_few","Not enough images in the source folder (2 per group minimum)."},
            {"batch_output_created","Output folder created."},
            {"status_track_features","Tracking global features"},
            {"label_zoom","Zoom {0}"},
            {"status_table_chain","Estimating similarity table"},
            {"status_tiled_fusion","Tiled fusion"},
            {"status_exposure_check","Checking exposure consistency"},
            {"status_background","Smoothing background transitions"},
            {"status_exposure_correct","Correcting exposure"},
            {"status_table_refine","Smoothing similarity table…"},
            {"label_output","Output: {0}"},
            {"label_align_auto","Auto registration: smooth geometric model + SIFT anchor chain + LWM refinement"},
            {"check_gpu_accel","GPU Acceleration"},
            {"check_gpu_accel_tip","Accelerate PMax/DMap with the selected GPU; falls back to CPU."},
            {"status_loaded_fmt","Loaded: {0} ({1:F1} MB/img)"},
            {"status_res_fmt","Resolution: {0}"},
            {"status_gpu_fmt","Device: {0}"},
            {"status_ram_fmt","RAM: {0:F1} GB / {1:F0} GB"},
            {"source_title"," Source Stack"},
            {"result_title"," Output"},
            {"drag_hint","Drag images here to add source files\nor use the File menu"},
            {"result_hint","Result will appear here"},
            {"msg_error","Error"}, {"msg_warning","Warning"},
            {"msg_need_images","Load at least two frames first."},
            {"save_title","Save Fusion Result"},
            {"msg_render_done","Render complete"},
            {"msg_no_stack","No stack loaded"},
            {"about_text","JallaRex Stacker Free 1.1\nJallaRex independently developed the algorithms; only the OpenFocus UI was used."},
            {"contact_text","Email:contact@stacker.example\nWebsite:www.stacker.example"},
            {"env_fmt","Engine: {0}\nDevice: {1}\nVRAM: {2:F1} GB\nRuntime: .NET Framework 4.8"},
            {"msg_cancelled","Cancelled"},
            {"msg_cancelling","Cancelling, please wait…"},
            {"status_closing","Stopping computation and releasing resources, please wait…"},
            {"timing_separate","(alignment {0:F1}s; fusion and postprocessing {1:F1}s)"},
            {"timing_combined","(alignment estimation {0:F1}s; warp, fusion and postprocessing {1:F1}s)"},
            {"timing_total","Total {0:F1}s (including preview and save steps)"},
            {"msg_no_result","No fusion result yet"},
            {"sensor_group","CMOS Correction"},
            {"sensor_detect","Auto Detect and Correct Dust"},
            {"sensor_detecting","Detecting..."},
            {"sensor_none","No dust"},
            {"sensor_count_fmt","{0} dust (yellow) / {1} hot pixels (red)"},
        };

        /// <summary>
        /// Picks the table from Lang at call time with no caching, so a language change affects the
        /// very next lookup. Keys use the dictionary's default ordinal, case-sensitive comparison.
        /// For example, with Lang "en", "menu_file" gives "File" and "Menu_File" gives "Menu_File"
        /// back unchanged.
        /// </summary>
        public static string Translate(string key)
        {
            // Receives the table value from TryGetValue. It is only read when the lookup
            // succeeded.
            string v;
            // Every value except exactly "en", case included, falls back to the Chinese table. An
            // unrecognised Lang therefore shows Chinese.
            // An unknown key returns the key itself rather than null or an exception. A missing
            // entry shows up on screen as its key, and callers never receive null.
            return ((Lang=="en")? En : Zh).TryGetValue(key, out v)? v : key;
        }

        /// <summary>
        /// Translates the key, then substitutes the arguments into the template. string.Format
        /// without a provider formats numbers with the current culture. For example, {0:F1} with
        /// 12.34 gives "12.3" or "12,3" depending on the thread's culture, whatever Lang says.
        /// </summary>
        public static string FormatTranslated(string key, params object[] args)
        {
            // Any formatting failure returns the raw template instead of throwing. For example,
            // batch_progress_fmt called with one argument lacks {1} and {2} and yields "Group
            // {0}/{1}: {2}" literally under English. A null args array also throws inside
            // string.Format and lands here. Extra arguments beyond the highest index are ignored
            // without error. An unknown key has no braces, so it formats to itself.
            try { return string.Format(Translate(key), args); } catch { return Translate(key); }
        }

        /// <summary>
        /// Controls keep only their displayed text, not the key it came from, so this builds a
        /// reverse map from old-language text to new-language text. It then walks the whole tree
        /// from root. Passing the same language as Lang maps every text to itself: nothing changes,
        /// but every visited control is still invalidated.
        /// </summary>
        public static void RefreshCaptions(Control root, string previousLanguage)
        {
            // Mirrors Translate's rule: any previousLanguage other than exactly "en" is taken to
            // mean the Chinese table.
            var oldLanguage = (previousLanguage == "en") ? En : Zh;
            // Keyed by the exact old caption text, with the text to show now as the value.
            var replacements = new Dictionary<string, string>();
            // Templates containing "{0" are skipped because a control shows them with values
            // already substituted, so the template text can never equal a caption. For example,
            // "Available: {0:F1} GB" appears on screen as "Available: 12.3 GB". When two keys
            // share the same old text, the later one enumerated overwrites the earlier. Each old
            // caption gets exactly one new text, so shared captions refresh correctly only when
            // both keys translate alike.
            foreach (var kv in oldLanguage) { if (!kv.Value.Contains("{0")) replacements[kv.Value] = Translate(kv.Key); }
            // Hands the finished map to the recursive walk, which never consults Lang itself.
            RefreshCaptions(root, replacements);
        }

        /// <summary>
        /// Visits root and every descendant depth-first, replacing captions in place. Text that is
        /// not an exact old-language table value, such as file names or formatted counts, is left
        /// untouched.
        /// </summary>
        static void RefreshCaptions(Control root, Dictionary<string, string> replacements)
        {
            string s;
            // Only labels, button-like controls (buttons, check boxes, radio buttons), group boxes
            // and forms have their own Text replaced. A text box holding user input that happens
            // to equal a caption keeps it. So does a ToolStrip's own Text, which is not in this
            // list.
            if (root is Label || root is ButtonBase || root is GroupBox || root is Form)
                if (replacements.TryGetValue(root.Text, out s)) root.Text = s;
            // Menu strips, tool strips and status strips hold their captions in items rather than
            // child controls. Their items are refreshed separately here.
            ToolStrip ts=root as ToolStrip; if(ts!=null) RefreshItems(ts.Items, replacements);
            // A context menu is not part of the Controls tree, so it is reached only through the
            // control it is attached to.
            if(root.ContextMenuStrip!=null) RefreshItems(root.ContextMenuStrip.Items,replacements);
            // Recursion covers nested panels, group boxes and child forms at any depth below root.
            foreach(Control c in root.Controls) RefreshCaptions(c,replacements);
            // Forces each visited control to repaint, so anything drawn from the current language
            // is redrawn even where no Text property changed.
            root.Invalidate();
        }
        /// <summary>
        /// Recursively re-captions a ToolStrip item collection and every nested drop-down below it,
        /// using the same exact-text map.
        /// </summary>
        static void RefreshItems(ToolStripItemCollection items,Dictionary<string,string> replacements)
        {
            // Iterates the live collection. Only item Text is changed, never the collection
            // itself, so the enumeration stays valid.
            foreach(ToolStripItem item in items)
            {
                // Status labels keep their text even when it matches a table entry. Every other
                // item type is replaced on an exact match.
                string s; if(!(item is ToolStripStatusLabel)&&replacements.TryGetValue(item.Text,out s)) item.Text=s;
                // Menu items, drop-down buttons and split buttons carry submenus in DropDownItems.
                // Recursing here reaches submenus of any depth, and it runs for status labels too.
                ToolStripDropDownItem d=item as ToolStripDropDownItem; if(d!=null) RefreshItems(d.DropDownItems,replacements);
            }
        }
    }
}
