/*
 * Plain data holder pairing a report id and filter id with a new persistent model name and its
 * parent model names.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.AutomatedDataCollection{
    public class ReportUpdationModel{
        public int reportId;
        public int filterId;
        public string newPersitentModel;
        public List<string> parentPersitentModels;

        public ReportUpdationModel(){
            
        }
    }
}
