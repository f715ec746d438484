/*
 * Builds a FastReport .frx template from a picture by sending the chosen image file, together with
 * a fixed instruction text and an optional user prompt, to the OpenAI chat API, then saves the
 * reply to a file the user picks. The API key and model name are kept in GeneralSetting: the
 * constructor loads them and starts listing the account's models, and the Model and DisplayApiKey
 * setters write changes back. The bound commands route to HandleChooseFile, which fills ImageFile,
 * and HandleGenerate, which checks IsEnable, runs Generating on a pool thread and writes the
 * result. Generating reads ApiKey, Model, Promt and ImageFile when it runs, so their values at
 * click time decide the request.
 */
using SQLServer2MongoDb.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObdeNix.Report.ViewModels
{
    public class GenerateTemplateViewModel : ValidateBindableBase
    {
        /// <summary>
        /// Read only by the constructor, where it is still at its default 0 because no initializer
        /// sets it, so the settings branch runs on each construction.
        /// </summary>
        private int _server;
        private bool _isLoading;

        public int Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = value;
                OnPropertyChanged("Server");
            }
        }

        public string ApiKey
        {
            get
            {
                return _apiKey;
            }
            set
            {
                _apiKey = value;
                OnPropertyChanged("ApiKey");
            }
        }

        [System.ComponentModel.DataAnnotations.Required]
        public string Model
        {
            get
            {
                return _model;
            }
            set
            {
                // The setting is saved only when the value really changes, but the change
                // notification is raised either way.
                if (value != _model)
                {
                    _model = value;
                    SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.OpenAPIModel = Model;
                    SQLServer2MongoDb.Settings.GeneralSetting.Instance.Save();
                }
                OnPropertyChanged("Model");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> Models
        {
            get
            {
                return _models;
            }
            set
            {
                _models = value;
                OnPropertyChanged("Models");
            }
        }

        [System.ComponentModel.DataAnnotations.Required]
        public string DisplayApiKey
        {
            get
            {
                // Keys shorter than 15 characters, or blank, show as an empty string.
                if (string.IsNullOrWhiteSpace(_apiKey) || _apiKey.Length < 15)
                {
                    return "";
                }
                // Shows the first and last five characters, e.g. a 20-character key
                // "abcdefghij1234567890" becomes "abcde...67890".
                return _apiKey.Substring(0, 5) + "..." + _apiKey.Substring(ApiKey.Length - 5);
            }
            set
            {
                // A value containing "..." is taken to be the masked text echoed back from the
                // view and is not stored; any other non-blank text becomes the new key and is
                // saved at once.
                if (!string.IsNullOrWhiteSpace(value) && !value.Contains("..."))
                {
                    _apiKey = value;
                    SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.OpenAPIKey = value;
                    SQLServer2MongoDb.Settings.GeneralSetting.Instance.Save();
                    OnPropertyChanged("DisplayApiKey");
                }
                else
                {
                    // Blank input overwrites a non-blank stored key with that blank value; it does
                    // not change _apiKey itself.
                    if (string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.OpenAPIKey))
                    {
                        SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.OpenAPIKey = value;
                        SQLServer2MongoDb.Settings.GeneralSetting.Instance.Save();
                    }
                }
                OnPropertyChanged("DisplayApiKey");
            }
        }

        [System.ComponentModel.DataAnnotations.Required]
        public string ImageFile
        {
            get
            {
                return _imageFile;
            }
            set
            {
                _imageFile = value;
                OnPropertyChanged("ImageFile");
            }
        }


        public string Promt
        {
            get
            {
                return _promt;
            }
            set
            {
                _promt = value;
                OnPropertyChanged("Promt");
            }
        }

        public bool IsEnable
        {
            get
            {
                // Generation needs a key, an image path and a model; Promt is optional.
                return !string.IsNullOrWhiteSpace(_apiKey) && !string.IsNullOrWhiteSpace(_imageFile) && !string.IsNullOrWhiteSpace(_model);
            }
            // The value is computed, so assignments are ignored.
            set
            {
            }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        public string ErrorMsg
        {
            get
            {
                return _errorMsg;
            }
            set
            {
                _errorMsg = value;
                OnPropertyChanged("ErrorMsg");
            }
        }

        public System.Windows.Input.ICommand OnGenerate
        {
            get;
            set;
        }

        public System.Windows.Input.ICommand OnChooseFile
        {
            get;
            set;
        }


        /// <summary>
        /// This is the only place in the class that raises the IsEnable notification, so the view
        /// re-reads it when the base class reports a validation change.
        /// </summary>
        public override void ErrorValueChanged(bool isError)
        {
            OnPropertyChanged("IsEnable");
        }

        private string _apiKey = "YOUR_OPENAI_API_KEY";

        private string _model = "gpt-5";
        private System.Collections.ObjectModel.ObservableCollection<string> _models = new System.Collections.ObjectModel.ObservableCollection<string>();
        private string _imageFile = "";
        private string _promt = "";
        private string _errorMsg = "";

        public GenerateTemplateViewModel()
        {
            if (_server == 0)
            {
                ApiKey = SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.OpenAPIKey;
                Model = SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.OpenAPIModel;
                // Started without awaiting; any failure is swallowed inside LoadModels, so
                // construction never waits on the network.
                _ = LoadModels();
            }
            // The command handlers read the current property values when invoked, not values
            // captured here.
            OnGenerate = new MyICommand(HandleGenerate);
            OnChooseFile = new MyICommand(HandleChooseFile);
        }

        private async System.Threading.Tasks.Task LoadModels()
        {
            try
            {
                var models = await GetModelsAsync();
                // The await resumes on the calling context, so when constructed on the UI thread
                // the bound collection is changed there.
                Models.Clear();
                foreach (var model in models)
                {
                    Models.Add(model);
                }
            }
            catch
            {
            }
        }

        private Task<List<string>> GetModelsAsync()
        {
            // GetModels is a blocking call, so it runs on a pool thread with a 10-second network
            // timeout; the result is the list of model ids.
            return Task.Run(() =>
            {
                var credential = new System.ClientModel.ApiKeyCredential(ApiKey);
                var options = new OpenAI.OpenAIClientOptions
                {
                    NetworkTimeout = TimeSpan.FromSeconds(10)
                };

                var client = new OpenAI.OpenAIClient(credential, options);

                OpenAI.Models.OpenAIModelClient modelClient = client.GetOpenAIModelClient();
                var response = modelClient.GetModels();
                var models = new List<string>();

                foreach (var model in response.Value)
                {
                    models.Add(model.Id);
                }

                return models;
            });
        }

        private void HandleChooseFile()
        {
            var dialog = new OpenFileDialog();
            // Only the image types listed here are offered; the chosen path goes to ImageFile.
            dialog.Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                ImageFile = dialog.FileName;
            }
        }

        private async void HandleGenerate()
        {
            // Also guards the command if the button is invoked while a required value is blank.
            if (!IsEnable)
            {
                return;
            }

            var dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.Title = "Saved file";
            dialog.Filter = "FastReport File (*.frx)|*.frx";
            dialog.FileName = "report_template.frx";
            dialog.DefaultExt = ".frx";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // IsLoading stays true for the whole request; the finally block resets it even
                // when an exception is caught.
                IsLoading = true;
                ErrorMsg = "";
                try
                {
                    var data = await Generating();
                    // Nothing is written when the reply text is null.
                    if (data != null)
                    {
                        // An existing file is never replaced: a numbered name is chosen instead,
                        // and that path is the one reported and shown.
                        var rootPath = GetUniqueFileName(dialog.FileName);
                        File.WriteAllText(rootPath, data);
                        System.Windows.Forms.MessageBox.Show("Template created successfully: " + rootPath);
                        var arguments = $"/select,\"{rootPath}\"";
                        // Opens Explorer with the new file selected.
                        Process.Start("explorer.exe", arguments);
                    }

                }
                catch (Exception exx)
                {
                    ErrorMsg = exx.Message;
                    // The inner exception's message is appended on a new line, since network
                    // failures often carry the useful detail there.
                    if (exx.InnerException != null)
                    {
                        ErrorMsg += "\n" + exx.InnerException.Message;
                    }
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        private Task<string> Generating()
        {
            // A 10-minute network timeout allows for long model replies; the whole request runs on
            // a pool thread.
            return Task.Run(async () =>
            {
                var credential = new System.ClientModel.ApiKeyCredential(ApiKey);
                var options = new OpenAI.OpenAIClientOptions
                {
                    NetworkTimeout = TimeSpan.FromMinutes(10)
                };

                var client = new OpenAI.OpenAIClient(credential, options);

                // Fixed instruction text followed by a complete sample .frx document, showing the
                // model the expected output format.
                string template = @"Tạo fastreport template frx từ hình, phải chạy trên FastReport Community, không set cứng PaperWidth và PaperHeight cho ReportPage hãy để tự fit kích thước của trang in, không dùng hàm iff hoặc IsNullOrEmpty và một vài hàm đặc biệt khác FastReport Community không hỗ trợ(có thể tự viết custom code c# để xử lý một vài trường hợp đặc biệt). Lưu ý chỉ cần trả về nội dung template, không giải thích gì thêm. ";
                template += @"Ví dụ trả về nội dung sau: <?xml version=""1.0"" encoding=""utf-8""?>
<Report ScriptLanguage=""CSharp"" ReportInfo.Created=""07/29/2025 12:25:31"" ReportInfo.Modified=""08/12/2025 18:38:13"" ReportInfo.CreatorVersion=""2025.2.0.0"">
  <ScriptText>using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using FastReport;
using FastReport.Data;
using FastReport.Dialog;
using FastReport.Barcode;
using FastReport.Table;
using FastReport.Utils;

namespace FastReport
{
  public class ReportScript
  {    private void Table1_ManualBuild(object sender, EventArgs e)
    {          
      
      var ds = Report.GetDataSource(&quot;customer&quot;);           
      ds.Init();
             
      Table1.PrintRow(0);
      Table1.PrintColumns();
                                                   
      while (ds.HasMoreRows)
      {
        Table1.PrintRow(1);
        Table1.PrintColumns();
        ds.Next();
      }
    }
  }
}
</ScriptText>
  <Dictionary>
    <CsvDataConnection Name=""Connection"">
      <TableDataSource Name=""customer1"" Alias=""customer"" DataType=""System.Int32"" Enabled=""true"" TableName=""customer"">
        <Column Name=""code"" DataType=""System.String""/>
        <Column Name=""name"" Alias=""name1"" DataType=""System.String""/>
        <Column Name=""type"" Alias=""type1"" DataType=""System.String""/>
        <Column Name=""avatar"" Alias=""avatar1"" DataType=""System.String""/>
        <Column Name=""phone"" Enabled=""false"" DataType=""System.String""/>
      </TableDataSource>
    </CsvDataConnection>
  </Dictionary>
  <ReportPage Name=""Page1"" Watermark.Font=""Arial, 60pt"">
    <ReportTitleBand Name=""ReportTitle1"" Width=""718.2"" Height=""37.8"">
      <TextObject Name=""Text1"" Left=""170.1"" Top=""9.45"" Width=""94.5"" Height=""18.9"" Text=""TIEU DE"" Font=""Arial, 10pt""/>
    </ReportTitleBand>
    <PageHeaderBand Name=""PageHeader1"" Top=""41.13"" Width=""718.2"" Height=""28.35"" Fill.Color=""DimGray"">
      <TextObject Name=""Text2"" Left=""9.45"" Top=""9.45"" Width=""699.3"" Height=""18.9"" Text=""HEADER"" Font=""Arial, 10pt""/>
      <TextObject Name=""Text4"" Left=""576.45"" Width=""94.5"" Height=""18.9"" Text=""[Date]"" Font=""Arial, 10pt""/>
    </PageHeaderBand>
    <DataBand Name=""Data1"" Top=""72.82"" Width=""718.2"" Height=""548.1"">
      <LineObject Name=""Line1"" Left=""66.15"" Top=""538.65"" Width=""595.35""/>
      <TableObject Name=""Table1"" Left=""56.7"" Top=""302.4"" Width=""481.89"" Height=""37.8"" Border.Lines=""All"" ManualBuildEvent=""Table1_ManualBuild"">
        <TableColumn Name=""Column1"" Width=""157.48""/>
        <TableColumn Name=""Column2"" Width=""204.73""/>
        <TableColumn Name=""Column3"" Width=""119.68""/>
        <TableRow Name=""Row1"">
          <TableCell Name=""Cell1"" Border.Lines=""Right"" Fill.Color=""Gray"" Text=""Ma"" Font=""Arial, 10pt""/>
          <TableCell Name=""Cell2"" Border.Lines=""Right"" Fill.Color=""Gray"" Text=""Tên"" Font=""Arial, 10pt""/>
          <TableCell Name=""Cell3"" Border.Lines=""Right"" Fill.Color=""Gray"" Text=""Type"" Font=""Arial, 10pt""/>
        </TableRow>
        <TableRow Name=""Row2"" AutoSize=""true"">
          <TableCell Name=""Cell6"" Border.Lines=""Right, Top"" Text=""[customer.code]"" Font=""Arial, 10pt""/>
          <TableCell Name=""Cell7"" Border.Lines=""Right, Top"" Text=""[customer.name1]"" Font=""Arial, 10pt""/>
          <TableCell Name=""Cell8"" Border.Lines=""Right, Top"" Text=""[customer.type1]"" Font=""Arial, 10pt""/>
        </TableRow>
      </TableObject>
    </DataBand>
    <PageFooterBand Name=""PageFooter1"" Top=""624.25"" Width=""718.2"" Height=""18.9"">
      <TextObject Name=""Text3"" Left=""529.2"" Width=""94.5"" Height=""18.9"" Text=""Page [Page]"" Font=""Arial, 10pt""/>
      <TextObject Name=""Text5"" Left=""37.8"" Width=""94.5"" Height=""18.9"" Text=""sdfsdf"" Font=""Arial, 10pt""/>
    </PageFooterBand>
  </ReportPage>
</Report>";

                OpenAI.Chat.ChatClient chatClient = client.GetChatClient(Model);

                var messages = new List<OpenAI.Chat.ChatMessageContentPart>();
                // Parts go in this order: the user's prompt (if not blank), the fixed instruction
                // text, then the image.
                if (!string.IsNullOrWhiteSpace(Promt))
                {
                    messages.Add(OpenAI.Chat.ChatMessageContentPart.CreateTextPart(Promt));
                }
                messages.Add(OpenAI.Chat.ChatMessageContentPart.CreateTextPart(template));
                // Every chosen file is sent with this one content type, whatever its extension.
                var contentType = "image/jpeg";
                var imageContent = LoadImageFileData();
                messages.Add(OpenAI.Chat.ChatMessageContentPart.CreateImagePart(imageContent, contentType));
                var messagesChat = new List<OpenAI.Chat.ChatMessage>();
                // All parts travel in a single user message with no system message.
                messagesChat.Add(new OpenAI.Chat.UserChatMessage(messages));
                var options2 = new OpenAI.Chat.ChatCompletionOptions
                {
                    Temperature = 1.0f
                };
                var response = await chatClient.CompleteChatAsync(messagesChat, options2);
                OpenAI.Chat.ChatCompletion completion = response;
                // Only the text of the first content part is returned, and HandleGenerate writes
                // it verbatim as the .frx file.
                var outputMessage = completion.Content[0].Text;
                return outputMessage;
            });
        }

        private BinaryData LoadImageFileData()
        {
            // The whole file is read into memory; a missing or locked file throws here, and the
            // exception reaches the catch in HandleGenerate.
            var data = System.IO.File.ReadAllBytes(ImageFile);
            return System.BinaryData.FromBytes(data);
        }


        private string GetUniqueFileName(string path)
        {
            if (!File.Exists(path))
                return path;

            string directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);

            int counter = 1;
            string newFilePath;

            // E.g. if "report_template.frx" exists, "report_template (1).frx" is tried, then "(2)"
            // and so on until a free name is found.
            do
            {
                string newFileName = $"{fileName} ({counter}){extension}";
                newFilePath = Path.Combine(directory, newFileName);
                counter++;
            } while (File.Exists(newFilePath));

            return newFilePath;
        }
    }
}
